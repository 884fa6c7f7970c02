/*
 * Sends opt-in error reports through the Sentry SDK, governed by a saved JSON preference. Start
 * reads that preference and initializes the SDK via Configure, while SetEnabled rewrites it and
 * then starts or disposes. Report admits only allowlisted keys, rate limits them and captures an
 * event whose Logger holds the key. Sanitize, installed as the before-send hook, rebuilds each
 * event from that key and its exceptions' types and frame positions. ConsentHandler sits under the
 * SDK's HTTP transport, and the gate lock serializes Start, Report and Dispose.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Sentry;
using Sentry.Protocol;

namespace WaveLinkControl.Windows.Diagnostics;

internal sealed class SentryDiagnostics : IDisposable
{
    internal const string Dsn = "https://public-key@o0.ingest.sentry.io/0";
    private readonly string preferencePath;
    private readonly bool defaultEnabled;
    private IDisposable? sdk;
    /// <summary>
    /// Canceled by Dispose; ConsentHandler links its token into each send so in-flight uploads
    /// abort.
    /// </summary>
    private CancellationTokenSource? sending;
    private readonly object gate = new();
    private readonly Dictionary<string, DateTimeOffset> lastSent = [];
    /// <summary>
    /// Volatile because Report's fast path and ConsentHandler read it without taking gate.
    /// </summary>
    private volatile bool enabled;
    private volatile string lastCapture = "none";
    private volatile string lastTransport = "none";
    /// <summary>
    /// The hourly window starts at construction and restarts when a Report finds an hour has
    /// passed, not on clock hours.
    /// </summary>
    private int hourlyCount;
    private DateTimeOffset hourStart = DateTimeOffset.UtcNow;

    public SentryDiagnostics(string preferencePath, bool defaultEnabled)
    {
        this.preferencePath = preferencePath;
        this.defaultEnabled = defaultEnabled;
    }

    internal Action<string, string?, int?>? StatusObserver { get; set; }

    /// <summary>
    /// Keeps only transport and init outcomes for StatusSummary, then forwards every state.
    /// Observer exceptions are swallowed because this also runs on the SDK's send path.
    /// </summary>
    private void Observe(string state, string? category = null, int? status = null)
    {
        if (state == "transport_response") lastTransport = $"HTTP {status}";
        else if (state == "transport_failed") lastTransport = "failed (" + category + ")";
        else if (state == "init_failed") lastTransport = "initialization failed (" + category + ")";
        try { StatusObserver?.Invoke(state, category, status); } catch { }
    }

    public string StatusSummary =>
        $"SDK: {(Enabled ? "enabled" : "disabled")}; last capture: {lastCapture}; last transport: {lastTransport}";

    public bool Enabled => enabled;
    public bool SavedPreference => ReadPreference(preferencePath, defaultEnabled);

    public static SentryDiagnostics CreateDefault() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wave Link Control", "diagnostics.json"), true);

    /// <summary>
    /// A missing file or folder yields the fallback, which CreateDefault sets to true. Unreadable
    /// or malformed content, or a JSON null, yields false.
    /// </summary>
    internal static bool ReadPreference(string path, bool fallback)
    {
        try
        {
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            return preference?.Enabled ?? false;
        }
        catch (FileNotFoundException) { return fallback; }
        catch (DirectoryNotFoundException) { return fallback; }
        catch { return false; }
    }

    /// <summary>
    /// The preference is read before locking, and the enabled check makes a second Start do
    /// nothing. enabled is set before Init so the consent handler passes sends, and it is rolled
    /// back if the SDK reports itself disabled or Init throws.
    /// </summary>
    public void Start()
    {
        if (!SavedPreference) return;
        lock (gate)
        {
            if (enabled) return;
            sending = new CancellationTokenSource();
            enabled = true;
            try
            {
                sdk = SentrySdk.Init(options =>
                    Configure(options, Sanitize, () => enabled, sending.Token, Observe));
                if (!SentrySdk.IsEnabled)
                {
                    enabled = false;
                    Observe("init_failed", "disabled");
                    sdk.Dispose(); sdk = null; sending.Dispose(); sending = null;
                }
                else lastTransport = "none";
            }
            catch (Exception ex)
            {
                enabled = false;
                Observe("init_failed", Updates.UpdateFailureClassifier.Category(ex));
                sending?.Dispose(); sending = null;
            }
        }
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target so readers never see a half-written
    /// preference; Start then re-reads the value just saved. File errors reach the caller.
    /// </summary>
    public void SetEnabled(bool value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(preferencePath)!);
        var temporary = preferencePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Preference(value)));
        File.Move(temporary, preferencePath, true);
        if (value) Start(); else Dispose();
    }

    /// <summary>
    /// Turns off PII, sessions, logs, metrics, traces, breadcrumbs, client reports and disk
    /// caching, caps the queue at 20 items, and routes every HTTP request through ConsentHandler.
    /// </summary>
    internal static void Configure(SentryOptions options, Func<SentryEvent, SentryEvent?> sanitize, Func<bool> isEnabled,
        CancellationToken sendingToken, Action<string, string?, int?>? observer = null)
    {
        options.Dsn = Dsn;
        options.IsGlobalModeEnabled = true;
        options.SendDefaultPii = false;
        options.ServerName = null;
        options.AutoSessionTracking = false;
        options.EnableLogs = false;
        options.SetBeforeSendMetric(_ => null);
        options.TracesSampleRate = 0;
        options.SetBeforeSendTransaction(_ => null);
        options.DisableSentryHttpMessageHandler = true;
        options.DisableDiagnosticSourceIntegration();
        options.DisableSystemDiagnosticsMetricsIntegration();
        // With automatic capture off, such failures reach Sentry only through Report under their
        // allowlisted keys.
        options.DisableAppDomainUnhandledExceptionCapture();
        options.DisableUnobservedTaskExceptionCapture();
        options.MaxBreadcrumbs = 0;
        options.MaxQueueItems = 20;
        options.SendClientReports = false;
        options.DisableFileWrite = true;
        options.CacheDirectoryPath = null;
        options.ShutdownTimeout = TimeSpan.FromSeconds(2);
        options.SetBeforeSend(sanitize);
        options.CreateHttpMessageHandler = () => new ConsentHandler(isEnabled, sendingToken, new HttpClientHandler(), observer);
    }

    /// <summary>
    /// Disabled calls, cancellations and unknown keys return early. enabled is checked again under
    /// gate because Dispose may have run in between. Example: a key sent at 10:00:00 and again at
    /// 10:00:30 is rate limited, and so is the 21st accepted event in a window. Rejected calls
    /// change neither the count nor lastSent.
    /// </summary>
    public void Report(string category, string eventName, Exception exception)
    {
        if (!enabled) { lastCapture = "disabled"; return; }
        if (exception is OperationCanceledException) return;
        var key = EventKey(category, eventName);
        if (key is null) return;
        lock (gate)
        {
            if (!enabled) return;
            var now = DateTimeOffset.UtcNow;
            if (now - hourStart >= TimeSpan.FromHours(1)) { hourStart = now; hourlyCount = 0; }
            if (hourlyCount >= 20 || (lastSent.TryGetValue(key, out var previous) && now - previous < TimeSpan.FromMinutes(1))) {
                lastCapture = "rate limited";
                return;
            }
            lastSent[key] = now; hourlyCount++;
            try
            {
                // Logger carries the key so Sanitize can check it again.
                var evt = new SentryEvent(exception) { Logger = key, Level = key == "appdomain.unhandled_exception" ? SentryLevel.Fatal : SentryLevel.Error };
                var captured = SentrySdk.CaptureEvent(evt);
                lastCapture = captured == SentryId.Empty ? "not queued" : "queued";
                // Fatal events are flushed for up to two seconds while gate is still held.
                if (evt.Level == SentryLevel.Fatal) SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            catch { lastCapture = "capture failed"; }
        }
    }

    /// <summary>
    /// Listed names map to themselves, and update keys pass when the classifier allows them.
    /// bridge.error takes its category as the key. Example: ("core.bridge.preset", "bridge.error")
    /// gives "core.bridge.preset", while ("other", "bridge.error") gives null.
    /// </summary>
    internal static string? EventKey(string category, string eventName) => eventName switch
    {
        "ui.unhandled_exception" or "wavelink.launch_failed" or "appdomain.unhandled_exception" or "task.unobserved_exception" or "host.start_failed" or "host.stop_failed" or "startup.change_failed" or "dnssd.interface_registration_failed" or "dnssd.registration_completion_failed" or "diagnostics.copy_failed" or "diagnostics.open_log_folder_failed" or "diagnostics.verification" => eventName,
        _ when Updates.UpdateFailureClassifier.IsAllowedKey(eventName) => eventName,
        "bridge.error" when category is "core.bridge.command" or "core.bridge.preset" or "core.bridge.accept" => category,
        _ => null,
    };

    /// <summary>
    /// EventKey with an empty category never matches the bridge branch, so the three bridge
    /// categories are accepted explicitly. The output is built fresh, so messages, tags, contexts
    /// and frame file names are not carried over. At most eight exceptions are kept, each with the
    /// last 100 frames of its trace, so a 150-frame trace keeps frames 51 to 150.
    /// </summary>
    internal static SentryEvent? Sanitize(SentryEvent input)
    {
        var key = input.Logger;
        if (key is null || EventKey("", key) is null && key is not "core.bridge.command" and not "core.bridge.preset" and not "core.bridge.accept") return null;
        var output = new SentryEvent { Logger = key, Message = key, Level = input.Level, Platform = "csharp" };
        output.Release = "wavelink-control-windows@" + (typeof(SentryDiagnostics).Assembly.GetName().Version?.ToString() ?? "0.0.0.0");
        output.Environment = "production";
        output.SentryExceptions = input.SentryExceptions?.Take(8).Select(exception => new SentryException {
            Type = exception.Type,
            Value = "Exception details withheld",
            Mechanism = new Mechanism { Type = "wavelink.host", Handled = key != "appdomain.unhandled_exception" },
            Stacktrace = exception.Stacktrace is null ? null : new SentryStackTrace {
                Frames = [.. exception.Stacktrace.Frames.TakeLast(100).Select(frame => new SentryStackFrame {
                    Function = frame.Function,
                    Module = frame.Module,
                    InApp = frame.InApp,
                    LineNumber = frame.LineNumber,
                    ColumnNumber = frame.ColumnNumber,
                })]
            }
        }).ToList();
        output.User = new SentryUser { IpAddress = "0.0.0.0" };
        return output;
    }

    /// <summary>
    /// Blocks for up to two seconds. It does nothing while disabled and swallows SDK errors.
    /// </summary>
    public void Flush()
    {
        try { if (enabled) SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); }
        catch { }
    }

    /// <summary>
    /// Cancels sending before disposing the SDK so uploads in ConsentHandler abort instead of
    /// delaying shutdown. Later requests then get a local 204. Repeated calls find nulls and change
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            enabled = false;
            sending?.Cancel();
            sdk?.Dispose();
            sdk = null;
            sending?.Dispose();
            sending = null;
        }
    }

    private sealed record Preference(bool Enabled);

    /// <summary>
    /// While disabled, answers 204 without using the network, so the SDK gets a success status.
    /// Otherwise it sends with a token linked to the SDK's token and the sending token. Failures
    /// are reported only while still enabled and are rethrown to the SDK.
    /// </summary>
    internal sealed class ConsentHandler(Func<bool> isEnabled, CancellationToken sendingToken, HttpMessageHandler inner, Action<string, string?, int?>? observer = null) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!isEnabled()) return new HttpResponseMessage(HttpStatusCode.NoContent);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sendingToken);
            try
            {
                var response = await base.SendAsync(request, linked.Token).ConfigureAwait(false);
                try { observer?.Invoke("transport_response", null, (int)response.StatusCode); } catch { }
                return response;
            }
            catch (Exception ex)
            {
                if (isEnabled()) try { observer?.Invoke("transport_failed", Updates.UpdateFailureClassifier.Category(ex), null); } catch { }
                throw;
            }
        }
    }
}
