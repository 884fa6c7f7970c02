/*
 * Describes one effect; snapshots copy its id, name and enabled state.
 */
namespace WaveLinkControl.Core.Protocol;

public sealed record Effect()
{
    public bool IsEnabled { get; init; } = false;
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}
