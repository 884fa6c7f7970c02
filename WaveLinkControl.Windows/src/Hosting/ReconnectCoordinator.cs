/*
 * Runs one reconnect attempt at a time and lets concurrent callers share it. An attempt first
 * calls the running-check delegate. If that returns false, it calls the launch delegate and stops
 * early when the launch delegate returns false. It then awaits the injected reconnect delegate.
 * Every outcome, including exceptions, is folded into a ReconnectResult instead of being thrown.
 * The lock guards the shared in-flight task, which is read both by IsInProgress and by each new
 * request.
 */
namespace WaveLinkControl.Windows.Hosting;

internal sealed class ReconnectCoordinator
{
    private readonly Func<bool> isWaveLinkRunning;
    private readonly Func<bool> launchWaveLink;
    private readonly Func<CancellationToken, Task> reconnectAsync;
    private readonly object sync = new();
    /// <summary>
    /// Holds the most recently started attempt, even after it completes; it is only replaced under
    /// the lock.
    /// </summary>
    private Task<ReconnectResult>? inFlight;

    public ReconnectCoordinator(
        Func<bool> isWaveLinkRunning,
        Func<bool> launchWaveLink,
        Func<CancellationToken, Task> reconnectAsync)
    {
        this.isWaveLinkRunning = isWaveLinkRunning;
        this.launchWaveLink = launchWaveLink;
        this.reconnectAsync = reconnectAsync;
    }

    public bool IsInProgress
    {
        get
        {
            lock (this.sync)
            {
                var current = this.inFlight;
                return current is not null && !current.IsCompleted;
            }
        }
    }

    public Task<ReconnectResult> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        lock (this.sync)
        {
            var current = this.inFlight;
            if (current is not null && !current.IsCompleted)
            {
                // A caller arriving mid-attempt receives the existing task, so its own
                // cancellation token has no effect on that attempt.
                return current;
            }

            // The async method runs synchronously up to its first incomplete await, so the
            // running-check and launch delegates execute while the lock is held.
            this.inFlight = this.RunReconnectAsync(cancellationToken);
            return this.inFlight;
        }
    }

    private async Task<ReconnectResult> RunReconnectAsync(CancellationToken cancellationToken)
    {
        var launchRequested = false;
        try
        {
            if (!this.isWaveLinkRunning())
            {
                launchRequested = this.launchWaveLink();
                if (!launchRequested)
                {
                    return new ReconnectResult(ReconnectOutcome.WaveLinkLaunchFailed, false);
                }
            }

            await this.reconnectAsync(cancellationToken).ConfigureAwait(false);
            return new ReconnectResult(ReconnectOutcome.RequestCompleted, launchRequested);
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            // Only counts as canceled when this attempt's token was signaled; a cancellation
            // exception from elsewhere is reported as Failed.
            return new ReconnectResult(ReconnectOutcome.Canceled, launchRequested, exception);
        }
        catch (Exception exception)
        {
            // Any other exception is captured in the result, so awaiting callers get an outcome
            // rather than a throw.
            return new ReconnectResult(ReconnectOutcome.Failed, launchRequested, exception);
        }
    }
}
