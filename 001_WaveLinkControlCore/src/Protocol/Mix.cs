namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Level goes through the same percentage-to-fraction conversion as the channel level.
/// </summary>
public sealed record Mix()
{
    // Wave Link uses percentage range 0..100
    public double Level { get; init; } = 0;
    public bool IsMuted { get; init; } = false;
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public MixImage? Image { get; init; }
}
