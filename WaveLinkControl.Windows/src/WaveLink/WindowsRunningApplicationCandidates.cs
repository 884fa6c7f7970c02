/*
 * Caches candidates built on a background task from the process inventory with audio sessions,
 * limited to trusted local executables that have a path. Each process yields one metadata entry
 * for its file description and product name, plus one per audio-session display name. A successful
 * build stays valid for 15 seconds, and a failed one leaves an empty list for 5. Every public
 * entry point calls StartRefresh under the lock. Reads after expiry return nothing until a new
 * build finishes, and PrepareAsync lets callers wait up to 3 seconds for it.
 */
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.Protocol;
namespace WaveLinkControl.Windows.WaveLink;

/// <summary>Windows process, WASAPI audio-session and trusted executable identity evidence for verified Wave Link.</summary>
internal sealed class WindowsRunningApplicationCandidates : IRunningApplicationCandidates
{
    /// <summary>
    /// The gate guards refresh, candidates and expires; StartRefresh must be called while holding
    /// it.
    /// </summary>
    private readonly object gate = new();
    private Task? refresh;
    private IReadOnlyList<RunningApplicationCandidate> candidates = [];
    /// <summary>
    /// MinValue makes the first StartRefresh always start a build.
    /// </summary>
    private DateTimeOffset expires = DateTimeOffset.MinValue;

    public WindowsRunningApplicationCandidates()
    {
        lock (gate)
        {
            StartRefresh();
        }
    }

    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        Task task;
        lock (gate)
        {
            StartRefresh();
            task = refresh ?? Task.CompletedTask;
        }
        // The wait is capped at 3 seconds and a timeout is swallowed, so callers continue with
        // whatever the cache holds. Cancellation still throws. The build task catches its own
        // errors, so awaiting it does not rethrow them.
        try { await task.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    public IReadOnlyList<MacApplicationSnapshot> GetCandidates()
    {
        lock (gate)
        {
            StartRefresh();
            // An expired cache yields an empty array even while a refresh is running. The
            // candidate name fills both snapshot fields.
            return DateTimeOffset.UtcNow < expires
                ? candidates.Select(x => new MacApplicationSnapshot(x.Name, x.Name, null)).ToArray()
                : [];
        }
    }

    /// <summary>
    /// Current while the named candidate is listed and one of its processes still runs: the same
    /// process id with the same start time, so a reused id does not count.
    /// </summary>
    public bool IsCurrent(string id)
    {
        RunningApplicationCandidate? candidate;
        // The lookup happens under the lock, but the process checks below run outside it.
        lock (gate) candidate = DateTimeOffset.UtcNow < expires ? candidates.FirstOrDefault(x => x.Name == id) : null;
        return candidate is not null && candidate.Processes.Any(process =>
        {
            try
            {
                // GetProcessById throws for a process that has exited, and the catch treats any
                // failure as not running.
                using var running = System.Diagnostics.Process.GetProcessById(process.ProcessId);
                return running.StartTime.ToUniversalTime().Ticks == process.StartTimeUtcTicks;
            }
            catch { return false; }
        });
    }

    private void StartRefresh()
    {
        // Returning while the cache is fresh or a build is still running keeps at most one build
        // in flight.
        if (DateTimeOffset.UtcNow < expires || refresh is { IsCompleted: false }) return;
        refresh = Task.Run(() =>
        {
            try
            {
                var value = RunningApplicationCandidateBuilder.Build(
                    WindowsApplicationInventory.CaptureWithAudioSessions()
                    .Where(x => x.IsTrustedLocalExecutable && x.ExecutablePath is not null)
                    .SelectMany(x => new[] { new RunningApplicationMetadata(x.ExecutablePath!, x.FileDescription, x.ProductName, x.ProcessId, x.StartTimeUtcTicks) }
                        .Concat(x.AudioSessionDisplayNames.Select(name =>
                            new RunningApplicationMetadata(x.ExecutablePath!, name, null, x.ProcessId, x.StartTimeUtcTicks)))));
                lock (gate) { candidates = value; expires = DateTimeOffset.UtcNow.AddSeconds(15); }
            }
            catch
            {
                // On failure the list is cleared with a shorter 5-second expiry, so a retry comes
                // sooner than after success.
                lock (gate) { candidates = []; expires = DateTimeOffset.UtcNow.AddSeconds(5); }
            }
        });
    }
}
