/*
 * Checks ReconnectCoordinator. Overlapping requests share one task. The launch delegate runs only
 * when the first delegate returns false. Cancellation, launch failures and reconnect errors come
 * back as a ReconnectResult rather than as exceptions.
 */
using WaveLinkControl.Windows.Hosting;

namespace WaveLinkControl.Windows.Tests;

public sealed class ReconnectCoordinatorTests
{
    [Fact]
    public async Task OverlappingRequestsShareOneAttemptAndOneLaunch()
    {
        var launches = 0;
        var reconnects = 0;
        var release = new TaskCompletionSource();
        // The first delegate returns false, so the launch delegate runs. Reconnect stays pending
        // until release completes.
        var coordinator = new ReconnectCoordinator(() => false, () => { launches++; return true; }, async _ => { reconnects++; await release.Task; });

        var first = coordinator.ReconnectAsync();
        var second = coordinator.ReconnectAsync();
        // A second request made while the first is still running gets the same task back, not a
        // new attempt.
        Assert.Same(first, second);
        Assert.True(coordinator.IsInProgress);
        release.SetResult();

        Assert.Equal(new ReconnectResult(ReconnectOutcome.RequestCompleted, LaunchRequested: true), await first);
        Assert.Equal((1, 1), (launches, reconnects));
        Assert.False(coordinator.IsInProgress);
        // Once the shared attempt has finished, a new request starts a fresh reconnect.
        await coordinator.ReconnectAsync();
        Assert.Equal(2, reconnects);
    }

    [Fact]
    public async Task ALaunchFailureEndsTheAttemptWithoutReconnecting()
    {
        var reconnects = 0;
        // The launch delegate returns false, so the attempt ends as WaveLinkLaunchFailed before
        // reconnecting.
        var coordinator = new ReconnectCoordinator(() => false, () => false, _ => { reconnects++; return Task.CompletedTask; });
        Assert.Equal(new ReconnectResult(ReconnectOutcome.WaveLinkLaunchFailed, false), await coordinator.ReconnectAsync());
        Assert.Equal(0, reconnects);
    }

    [Fact]
    public async Task CancellationAndFailuresAreReportedNotThrown()
    {
        using var cancel = new CancellationTokenSource();
        // The first delegate returns true, so the throwing launch delegate is never called.
        // Reconnect waits until the token is canceled.
        var canceled = new ReconnectCoordinator(() => true, () => throw new InvalidOperationException(), token => Task.Delay(Timeout.Infinite, token));
        var pending = canceled.ReconnectAsync(cancel.Token);
        cancel.Cancel();
        var result = await pending;
        Assert.Equal((ReconnectOutcome.Canceled, false), (result.Outcome, result.LaunchRequested));

        var error = new IOException("socket");
        // The faulted reconnect task is reported as Failed, carrying the same exception object.
        var failed = await new ReconnectCoordinator(() => true, () => true, _ => Task.FromException(error)).ReconnectAsync();
        Assert.Equal((ReconnectOutcome.Failed, error), (failed.Outcome, failed.Error));
    }
}
