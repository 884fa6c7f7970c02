/*
 * Defines how application discovery is queried: a snapshot of applications with an optional error,
 * plus preparation and icon waits that complete at once by default.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Bridge;

public sealed record ApplicationDiscoverySnapshot(IReadOnlyList<MacApplicationSnapshot> Applications, string? Error);

public interface IApplicationDiscovery
{
    ApplicationDiscoverySnapshot GetSnapshot();
    Task PrepareAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    Task WaitForIconsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// By default every id counts as current.
    /// </summary>
    bool IsCurrent(string id) => true;
}
