/*
 * Checks the diagnostics gate that decides what may leave the app: EventKey turns a logger
 * category and event name into a report key only for allowlisted pairs, Sanitize rebuilds an event
 * from that key and strips user, machine and exception text, and ReadPreference reads the opt-in
 * file, treating unreadable content as opted out.
 */
using Sentry;
using Sentry.Protocol;
using WaveLinkControl.Windows.Diagnostics;

namespace WaveLinkControl.Windows.Tests;

public sealed class SentryDiagnosticsTests
{
    [Fact]
    public void OnlyAllowlistedEventsGetAReportKey()
    {
        Assert.Equal("host.start_failed", SentryDiagnostics.EventKey("lifecycle", "host.start_failed"));
        Assert.Equal("updates.check.network", SentryDiagnostics.EventKey("updates", "updates.check.network"));
        // For this category the key is the category itself, not the event name.
        Assert.Equal("core.bridge.command", SentryDiagnostics.EventKey("core.bridge.command", "bridge.error"));
        // A sibling category under the same prefix gets no key, so the allowlist is not a prefix
        // match.
        Assert.Null(SentryDiagnostics.EventKey("core.bridge.applications", "bridge.error"));
        Assert.Null(SentryDiagnostics.EventKey("wavelink", "wavelink.reconnect_failed"));
    }

    [Fact]
    public void SanitizeRebuildsTheEventWithoutItsContent()
    {
        SentryEvent input;
        try { throw new IOException(@"C:\Users\Alice\secret.txt"); }
        catch (IOException exception) { input = new SentryEvent(exception) { Logger = "host.start_failed", Message = "Alice", ServerName = "ALICE-PC" }; }
        // The exception value carries a local path, which Sanitize must not pass through.
        input.SentryExceptions = [new SentryException { Type = "System.IO.IOException", Value = @"C:\Users\Alice\secret.txt" }];
        input.User = new SentryUser { Username = "alice", IpAddress = "192.168.1.20" };
        input.SetTag("machine", "ALICE-PC");

        var output = SentryDiagnostics.Sanitize(input)!;

        // The message is replaced by the report key and the address is zeroed rather than dropped.
        Assert.Equal(("host.start_failed", "host.start_failed", "0.0.0.0"), (output.Logger, output.Message?.Message, output.User.IpAddress));
        Assert.Null(output.User.Username);
        Assert.Null(output.ServerName);
        Assert.Empty(output.Tags);
        Assert.Equal(("System.IO.IOException", "Exception details withheld"), (output.SentryExceptions!.Single().Type, output.SentryExceptions!.Single().Value));
        // An event whose logger has no report key is discarded by returning null.
        Assert.Null(SentryDiagnostics.Sanitize(new SentryEvent { Logger = "custom.event" }));
    }

    [Fact]
    public void APreferenceThatCannotBeReadCountsAsOptedOut()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // A missing file yields the fallback, but malformed JSON below yields false even with a
        // true fallback.
        Assert.True(SentryDiagnostics.ReadPreference(Path.Combine(directory, "missing", "diagnostics.json"), fallback: true));
        File.WriteAllText(Path.Combine(directory, "bad.json"), "{");
        Assert.False(SentryDiagnostics.ReadPreference(Path.Combine(directory, "bad.json"), fallback: true));
        File.WriteAllText(Path.Combine(directory, "on.json"), """{"Enabled":true}""");
        Assert.True(SentryDiagnostics.ReadPreference(Path.Combine(directory, "on.json"), fallback: false));
    }
}
