/*
 * Builds and drives the Windows host's services: the Wave Link process service, the bridge
 * runtime, the DNS-SD advertiser, sign-in registration and reconnect handling. Start begins
 * process monitoring, starts the bridge and advertises only when the bridge reports a port. Stop
 * withdraws the advertisement before stopping the bridge. Each change rebuilds a HostStatus
 * snapshot from live service state and raises StatusChanged, including changes signalled by the
 * process and bridge events. Start and Stop log failures instead of throwing, and a started flag
 * makes repeated calls do nothing.
 */
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.WaveLink;
using WaveLinkControl.Windows.Diagnostics;
using WaveLinkControl.Windows.DnsSd;
using WaveLinkControl.Windows.WaveLink;

namespace WaveLinkControl.Windows.Hosting;

/// <summary>Coordinates the observable production services owned by the Windows host.</summary>
internal sealed class WindowsHostRuntime : IHostStatusSource, IDisposable
{
    private readonly JsonFileLog log;
    private readonly IWaveLinkProcessService waveLink;
    private readonly IBridgeRuntime bridge;
    private readonly IServiceAdvertiser advertiser;
    private readonly StartupRegistration startupRegistration;
    private readonly ReconnectCoordinator reconnectCoordinator;
    /// <summary>
    /// Replaced as a whole on every publish and never changed in place.
    /// </summary>
    private HostStatus current;
    /// <summary>
    /// Set before the start work runs, so after a failed start Stop still runs its cleanup.
    /// </summary>
    private bool started;

    private WindowsHostRuntime(
        JsonFileLog log,
        IWaveLinkProcessService waveLink,
        IBridgeRuntime bridge,
        IServiceAdvertiser advertiser)
    {
        this.log = log;
        this.waveLink = waveLink;
        this.bridge = bridge;
        this.advertiser = advertiser;
        // The delegates read the services when invoked, so the coordinator always sees the current
        // running state.
        reconnectCoordinator = new ReconnectCoordinator(
            () => this.waveLink.IsRunning,
            () => this.waveLink.Launch(),
            this.bridge.ReconnectAsync);
        startupRegistration = new StartupRegistration(log);
        // Built before the event handlers are attached, so the first snapshot carries the
        // "Starting" detail.
        current = BuildStatus("Starting");
        // Both handlers publish without a detail, so the status falls back to "Ready" or "Bridge
        // unavailable".
        waveLink.RunningChanged += (_, _) => PublishStatus();
        bridge.StatusChanged += (_, _) => PublishStatus();
    }

    /// <summary>Creates the production runtime graph without starting any process or network work.</summary>
    public static WindowsHostRuntime CreateDefault(JsonFileLog log)
    {
        WaveLinkProcessService waveLink = new(log);
        WindowsDnsSdAdvertiser advertiser = new(log);
        // The bridge gets a delegate rather than a value, so it reads the advertiser's current
        // state each time.
        CoreBridgeRuntime bridge = new(log, waveLink, () => advertiser.IsAdvertising);
        return new WindowsHostRuntime(log, waveLink, bridge, advertiser);
    }

    public HostStatus Current => current;

    public bool IsReconnectInProgress => reconnectCoordinator.IsInProgress;

    public event EventHandler<HostStatus>? StatusChanged;

    public bool StartAtLoginEnabled => startupRegistration.IsEnabled;

    public string LogDirectory => log.DirectoryPath;

    public ProtocolCaptureStatus ProtocolCaptureStatus => bridge.ProtocolCaptureStatus;

    public ProtocolDiagnosticsStatus GetProtocolDiagnosticsStatus()
    {
        return bridge.GetProtocolDiagnosticsStatus();
    }

    /// <summary>Reads aggregate application identifier counts for sanitized connection reports.</summary>
    public Task<ApplicationIdentityCounts> GetApplicationIdentityCountsAsync()
    {
        return bridge.GetApplicationIdentityCountsAsync();
    }

    /// <summary>Starts a best-effort local capture of up to 60 seconds beside the rolling diagnostic log.</summary>
    public Task<ProtocolCaptureStatus> StartProtocolCaptureAsync(CancellationToken cancellationToken = default)
    {
        string logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Wave Link Control",
            "Diagnostics");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(logDirectory);
        return bridge.StartProtocolCaptureAsync(Path.Combine(logDirectory, "latest-protocol-capture.jsonl"), cancellationToken);
    }

    /// <summary>Starts monitoring and opt-in localhost services without blocking the tray message loop.</summary>
    public void Start()
    {
        if (started)
        {
            return;
        }

        started = true;
        // Runs outside the try block, so an exception here propagates to the caller while started
        // stays true.
        waveLink.StartMonitoring();
        try
        {
            // Blocks the calling thread until the bridge start finishes.
            bridge.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            // With no port reported, advertising is skipped and the status shows the advertiser as
            // inactive.
            if (bridge.Port is { } port)
            {
                advertiser.StartAsync(port, CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        catch (Exception exception)
        {
            // Only logged; the status published next shows which services did come up.
            log.Error("lifecycle", "host.start_failed", "The Windows host did not fully start.", exception);
        }

        PublishStatus();
    }

    /// <summary>Stops advertising before the bridge so shutdown cannot leave a visible but unavailable service.</summary>
    public void Stop()
    {
        if (!started)
        {
            return;
        }

        started = false;
        try
        {
            // Both stops share one try block, so an exception from the advertiser ends the
            // sequence before the bridge stop.
            advertiser.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            bridge.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            log.Error("lifecycle", "host.stop_failed", "The Windows host encountered an error while stopping.", exception);
        }
        finally
        {
            // Published even when stopping failed, with the detail "Stopped".
            PublishStatus("Stopped");
        }
    }

    public async Task<ReconnectResult> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        log.Info("wavelink", "wavelink.reconnect_requested", "User requested Wave Link reconnect.");
        PublishStatus("Reconnect requested.");
        ReconnectResult result = await reconnectCoordinator.ReconnectAsync(cancellationToken).ConfigureAwait(false);
        // Each outcome gets its own log entry and status detail. Any other outcome means the
        // request finished, while the WebSocket state is still reported separately by the bridge.
        switch (result.Outcome)
        {
            case ReconnectOutcome.WaveLinkLaunchFailed:
                log.Warning("wavelink", "wavelink.launch_failed", "Reconnect could not request a Wave Link launch.");
                PublishStatus("Wave Link launch failed.");
                break;
            case ReconnectOutcome.Canceled:
                log.Info("wavelink", "wavelink.reconnect_cancelled", "The reconnect request was canceled.");
                PublishStatus("Reconnect request canceled.");
                break;
            case ReconnectOutcome.Failed:
                log.Error("wavelink", "wavelink.reconnect_failed", "The reconnect request failed.", result.Error);
                PublishStatus("Reconnect request failed.");
                break;
            default:
                log.Info("wavelink", "wavelink.reconnect_request_finished", "The reconnect request finished; WebSocket connection state remains independently observed.");
                PublishStatus("Reconnect requested; waiting for Wave Link connection.");
                break;
        }

        return result;
    }

    public bool OpenWaveLink()
    {
        if (waveLink.IsRunning)
        {
            PublishStatus("Wave Link is already running.");
            return true;
        }

        bool launched = waveLink.Launch();
        PublishStatus(launched ? "Wave Link launch requested." : "Wave Link launch failed.");
        return launched;
    }

    public void SetStartAtLogin(bool enabled)
    {
        try
        {
            startupRegistration.SetEnabled(enabled);
        }
        catch (Exception exception)
        {
            log.Error(
                "startup",
                "startup.change_failed",
                "Could not change Windows sign-in launch registration.",
                exception,
                new Dictionary<string, object?> { ["enabled"] = enabled });
            // Rethrown after logging so the caller sees the failure.
            throw;
        }
    }

    /// <summary>
    /// Raises the event synchronously on the calling thread, which may be a service event thread.
    /// </summary>
    private void PublishStatus(string? detail = null)
    {
        current = BuildStatus(detail);
        StatusChanged?.Invoke(this, current);
    }

    /// <summary>
    /// Without an explicit detail the text depends only on bridge.IsRunning.
    /// </summary>
    private HostStatus BuildStatus(string? detail)
    {
        return new HostStatus(
            waveLink.IsRunning,
            bridge.IsWaveLinkConnected,
            bridge.IsRunning,
            advertiser.IsAdvertising,
            bridge.PersistentClientCount,
            bridge.Port,
            detail ?? (bridge.IsRunning ? "Ready" : "Bridge unavailable"),
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Stop runs first, so the advertiser's own StopAsync then finds an empty list and returns.
    /// After that the advertiser, bridge and process service are released in that order.
    /// </summary>
    public void Dispose()
    {
        Stop();
        advertiser.DisposeAsync().AsTask().GetAwaiter().GetResult();
        bridge.DisposeAsync().AsTask().GetAwaiter().GetResult();
        waveLink.Dispose();
    }
}
