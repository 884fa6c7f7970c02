/*
 * Reconnect outcome, whether a launch was requested, and any error.
 */
namespace WaveLinkControl.Windows.Hosting;

internal sealed record ReconnectResult(
    ReconnectOutcome Outcome,
    bool LaunchRequested,
    Exception? Error = null);
