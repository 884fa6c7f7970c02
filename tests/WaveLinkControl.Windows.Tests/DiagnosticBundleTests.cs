/*
 * Checks the diagnostic bundle and the JSON file log. A bundle is a zip with a status file, a
 * filtered copy of recent log events, a readme and the protocol capture. The filter keeps only
 * allowed events and fields, so paths, addresses, names and messages are dropped. An oversized
 * capture aborts the export. Logging keeps working after a roll-over file fails to open once.
 */
using System.IO.Compression;
using System.Text.Json;
using WaveLinkControl.Windows.Diagnostics;

namespace WaveLinkControl.Windows.Tests;

[Collection("LocalApplicationData")]
public sealed class DiagnosticBundleTests
{
    /// <summary>
    /// Builds one log line whose message and exception both contain a user path. The filter must
    /// remove these.
    /// </summary>
    private static string Line(string category, string eventName, string message, object? details) =>
        JsonSerializer.Serialize(new { timestamp = DateTimeOffset.UtcNow, severity = "warning", category, @event = eventName, message, exception = new { type = "System.IO.IOException", message = @"C:\Users\Alice\secret.txt" }, details });

    [Fact]
    public void AnExportHoldsStatusSanitizedEventsAndTheCapture()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var logs = Directory.CreateDirectory(Path.Combine(root, "Logs")).FullName;
        // Writes four lines: a websocket diagnostic, an event named wavelink.secret_event, a
        // bridge.info event with a private category, and a line that is not JSON.
        File.WriteAllLines(Path.Combine(logs, "wavelink-control-2026-12-14.jsonl"),
        [
            Line("wavelink.waveLink.websocket", "wavelink.diagnostic", @"Alice's PC at C:\Users\Alice", new
            {
                outcome = "connectAttempt", method = "getChannels", endpoint = "ws://192.168.1.20:1884/", source = @"C:\Users\Alice\ws-info.json",
                version = "3.0.0.1891", address = "192.168.1.20", requestId = 7, channelState = new { channelCount = 3, mixCount = 6, deviceName = "Alice's Wave:3" },
            }),
            Line("wavelink", "wavelink.secret_event", "Alice", new { channelCount = 1 }),
            Line("private.category", "bridge.info", "Alice", new { port = "58964", status = "Alice", count = "12 Alice" }),
            "not json at all",
        ]);
        var capture = Path.Combine(root, "capture.jsonl");
        File.WriteAllText(capture, "{\"schema\":\"wavelink-sanitized-protocol/v1\"}\n");
        var bundle = Path.Combine(root, "bundle.zip");

        // The arguments are the bundle path, the status object, the log folder and the capture
        // file.
        DiagnosticBundleWriter.Write(bundle, new { host = new { bridgePort = 58964 } }, logs, capture);

        using var archive = ZipFile.OpenRead(bundle);
        // The entry order is part of the expected result.
        Assert.Equal(["status.json", "recent-events.jsonl", "README.txt", "protocol-capture.jsonl"], archive.Entries.Select(entry => entry.FullName));
        string Read(string name) { using var reader = new StreamReader(archive.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
        Assert.Contains("58964", Read("status.json"));
        Assert.Contains("wavelink-sanitized-protocol/v1", Read("protocol-capture.jsonl"));
        var events = Read("recent-events.jsonl").Split('\n').Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Only two events survive: the websocket diagnostic and the bridge.info line. The
        // secret_event line and the non-JSON line are dropped.
        Assert.Equal(2, events.Length);
        var details = events[0].GetProperty("details");
        Assert.Equal(("wavelink.waveLink.websocket", "connectAttempt", "getChannels", "3.0.0.1891", 3),
            (events[0].GetProperty("category").GetString(), details.GetProperty("outcome").GetString(), details.GetProperty("method").GetString(), details.GetProperty("version").GetString(), details.GetProperty("channelCount").GetInt32()));
        // The private category is removed from the event. Its port string "58964" comes back as
        // the number 58964, while "Alice" and "12 Alice" do not appear.
        Assert.False(events[1].TryGetProperty("category", out _));
        Assert.Equal(58964, events[1].GetProperty("details").GetProperty("port").GetInt32());
        var text = Read("recent-events.jsonl");
        foreach (var secret in new[] { "Alice", @"C:\", "192.168", "secret", "requestId", "message", "exception" })
            Assert.DoesNotContain(secret, text);
    }

    [Fact]
    public void AnOversizedCaptureAbortsTheExportAndLeavesNoFile()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var capture = Path.Combine(root, "capture.jsonl");
        // The capture is 4 MiB plus one byte (4,194,305 bytes), just over the limit.
        File.WriteAllBytes(capture, new byte[4 * 1024 * 1024 + 1]);
        Assert.Throws<InvalidDataException>(() => DiagnosticBundleWriter.Write(Path.Combine(root, "bundle.zip"), new { }, Path.Combine(root, "missing"), capture));
        // Only the capture is left in the folder, so no partial bundle.zip remains after the
        // exception.
        Assert.Equal(["capture.jsonl"], Directory.GetFiles(root).Select(Path.GetFileName));
    }

    [Fact]
    public void LoggingGoesOnAfterARollOverFailsToOpenItsFile()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Redirects the local application data folder to an empty temp folder, so the log writes
        // there.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            using var log = JsonFileLog.CreateDefault();
            var stem = Path.Combine(log.DirectoryPath, $"wavelink-control-{DateTime.UtcNow:yyyy-MM-dd}");
            // The day file is filled to one byte under 10 MiB, so the next entry takes it past the
            // limit.
            File.WriteAllBytes(stem + ".jsonl", new byte[10 * 1024 * 1024 - 1]);
            log.Info("test", "test.fills", "Takes the day file past its limit.");
            // The roll-over file cannot be opened once, then can.
            Directory.CreateDirectory(stem + "-1.jsonl");
            // A directory now sits at the roll-over path, so this entry is lost without throwing.
            log.Info("test", "test.lost", "Cannot be written.");
            Directory.Delete(stem + "-1.jsonl");
            // With the path clear again, the log opens the roll-over file on the next write.
            log.Info("test", "test.after", "Written to the roll-over file.");
            Assert.Contains("test.after", File.ReadAllText(stem + "-1.jsonl"));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
