using System.Text.Json;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Windows.Diagnostics;
namespace WaveLinkControl.Windows.WaveLink;

/// <summary>Reads Wave Link's per-user endpoint file and falls back only to its documented fixed endpoint.</summary>
internal sealed class WindowsWaveLinkEndpointResolver
{
    private readonly JsonFileLog log;
    private const int FallbackPort = 1884;
    private const string PackageFamily = "Elgato.WaveLink_g54w8ztgkx496";

    public WindowsWaveLinkEndpointResolver(JsonFileLog log) => this.log = log;

    public Uri Resolve()
    {
        // The path is per user because it starts from LocalApplicationData.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages",
            PackageFamily, "LocalState", "ws-info.json");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            // The port must be a JSON number that fits an Int32 in 1–65535. A string value, 0 or
            // 70000 is rejected.
            if (document.RootElement.TryGetProperty("port", out var port) && port.ValueKind == JsonValueKind.Number &&
                port.TryGetInt32(out var value) && value is > 0 and <= 65535)
            {
                var endpoint = new Uri($"ws://127.0.0.1:{value}");
                log.Info("wavelink", "wavelink.endpoint_resolved", "Resolved Wave Link's dynamic WebSocket endpoint.",
                    new Dictionary<string, object?> { ["endpoint"] = endpoint.ToString(), ["source"] = path });
                return endpoint;
            }
            // An invalid port does not return here; control falls through to the fallback below.
            log.Warning("wavelink", "wavelink.endpoint_file_invalid", "Wave Link's endpoint file did not contain a valid port.",
                details: new Dictionary<string, object?> { ["source"] = path });
        }
        catch (FileNotFoundException)
        {
            // A missing file is logged only at Trace level before falling back.
            log.Trace("wavelink", "wavelink.endpoint_file_missing", "Wave Link's dynamic endpoint file is not available yet.",
                details: new Dictionary<string, object?> { ["source"] = path });
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are caught. DirectoryNotFoundException lands here
            // because it is an IOException, while FileNotFoundException was already handled above.
            // Any other exception propagates to the caller.
            log.Warning("wavelink", "wavelink.endpoint_file_failed", "Could not read Wave Link's dynamic endpoint file.", exception,
                new Dictionary<string, object?> { ["source"] = path });
        }
        // Every path that did not return a parsed port ends here.
        return new Uri($"ws://127.0.0.1:{FallbackPort}");
    }
}
