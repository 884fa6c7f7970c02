namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Level goes through the same percentage-to-fraction conversion as the channel level.
/// </summary>
public sealed record Mix()
{
    // Wave Link 3 sends 0..1; snapshots and presets read a value above 1 as a percentage
    public double Level { get; init; } = 0;
    public bool IsMuted { get; init; } = false;
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public MixImage? Image { get; init; }
}
