/*
 * Carries a channel's image data, which snapshots expose as ImageData.
 */
namespace WaveLinkControl.Core.Protocol;

public sealed record ChannelImage()
{
    public string ImgData { get; init; } = "";
}
