/*
 * Names a mix's image; mix snapshots keep only this name.
 */
namespace WaveLinkControl.Core.Protocol;

public sealed record MixImage()
{
    public string Name { get; init; } = "";
}
