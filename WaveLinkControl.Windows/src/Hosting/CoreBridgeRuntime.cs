using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.Presets;
using WaveLinkControl.Core.State;
using WaveLinkControl.Core.WaveLink;
using WaveLinkControl.Windows.Diagnostics;
using WaveLinkControl.Windows.WaveLink;

namespace WaveLinkControl.Windows.Hosting;

/// <summary>Hosts the C# bridge and persistent Wave Link client inside the native tray app.</summary>
internal sealed class CoreBridgeRuntime : IBridgeRuntime, IAsyncDisposable
{
    private readonly JsonFileLog log;
    private readonly IWaveLinkProcessService processService;
    private readonly Func<bool> isAdvertising;
    private readonly IWaveLinkClient client;
    private readonly WaveLinkStateStore state;
    private readonly WaveLinkStateSynchronizer synchronizer;
    private readonly IWaveLinkCommands commands;
    private readonly BridgeCommandRouter router;
    private readonly WaveLinkApplicationDiscovery applications;
    private readonly ApplicationIconCache applicationIcons;
    private readonly BridgeServer server;

    /// <summary>Creates the runtime without opening sockets or touching Wave Link.</summary>
    /// <param name="log">Windows diagnostic log used by the runtime.</param>
    /// <param name="processService">Windows Wave Link process adapter.</param>
    /// <param name="isAdvertising">LAN advertisement predicate captured from settings.</param>
    public CoreBridgeRuntime(JsonFileLog log, IWaveLinkProcessService processService, Func<bool> isAdvertising)
    {
        this.log = log;
        this.processService = processService;
        this.isAdvertising = isAdvertising;
        // The WebSocket endpoint is resolved on each connection attempt through this resolver, not
        // fixed when the runtime is built.
        WindowsWaveLinkEndpointResolver endpointResolver = new WindowsWaveLinkEndpointResolver(log);
        client = new WaveLinkClient(webSocketUriResolver: endpointResolver.Resolve);

        string stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Wave Link Control",
            "State");
        state = new WaveLinkStateStore(stateDirectory);
        commands = new WaveLinkClientCommands(
            client,
            _ => Task.FromResult(processService.Launch()));
        // Held only so DisposeAsync can release it.
        synchronizer = new WaveLinkStateSynchronizer(client, state);
        applicationIcons = new ApplicationIconCache(new WindowsApplicationIconSource(), new CoreBridgeLogger(log));
        applications = new WaveLinkApplicationDiscovery(
            client,
            new CoreBridgeLogger(log),
            icons: applicationIcons,
            running: new WindowsRunningApplicationCandidates(),
            installed: new WindowsInstalledApplicationCandidates());
        // Advertising, client count and connection state are passed as delegates so each heartbeat
        // and snapshot reads current values.
        router = new BridgeCommandRouter(
            commands,
            new PresetExecutor(commands),
            state,
            isAdvertising,
            () => PersistentClientCount,
            () => client.ConnectionState == WaveLinkConnectionState.Connected,
            new CoreBridgeLogger(log),
            applications,
            applicationIcons);
        server = new BridgeServer(router, state, new BridgeServerOptions(Port: 58964, FallbackToDynamicPort: true), new CoreBridgeLogger(log));
        // Server status changes are raised again as the runtime's own StatusChanged, with this
        // runtime as sender.
        server.StatusChanged += (_, _) => StatusChanged?.Invoke(this, EventArgs.Empty);
        client.SnapshotChanged += OnSnapshotChanged;
        client.Diagnostic += OnDiagnostic;
        client.ProtocolCaptureStatusChanged += OnProtocolCaptureStatusChanged;
        applicationIcons.Changed += OnApplicationIconsChanged;
    }

    /// <summary>Gets bounded metadata for the explicit WebSocket protocol capture.</summary>
    public ProtocolCaptureStatus ProtocolCaptureStatus
    {
        get { return client.ProtocolCaptureStatus; }
    }

    /// <summary>Starts a bounded local and WebSocket JSONL capture with no gesture inputs.</summary>
    /// <param name="artifactPath">Absolute local JSONL path created by the operator.</param>
    /// <param name="cancellationToken">Cancellation token for lifecycle integration.</param>
    public Task<ProtocolCaptureStatus> StartProtocolCaptureAsync(string artifactPath, CancellationToken cancellationToken = default)
    {
        return client.StartProtocolCaptureAsync(artifactPath, cancellationToken);
    }

    /// <summary>Stops the active protocol-capture session and flushes its artifact.</summary>
    public Task StopProtocolCaptureAsync()
    {
        return client.StopProtocolCaptureAsync();
    }

    /// <summary>Builds a bounded shape-only protocol diagnostics summary.</summary>
    /// <returns>Presence and count diagnostics without hardware names or state values.</returns>
    public ProtocolDiagnosticsStatus GetProtocolDiagnosticsStatus()
    {
        WaveLinkSnapshot snapshot = client.Snapshot;
        // Apps are flattened across all channels, so an app listed in two channels counts twice.
        var apps = snapshot.Channels.SelectMany(channel => channel.Apps).ToArray();
        return new ProtocolDiagnosticsStatus(
            snapshot.Channels.Count,
            snapshot.Mixes.Count,
            snapshot.Channels.Sum(channel => channel.Mixes.Count(mix => string.IsNullOrWhiteSpace(mix.Name))),
            snapshot.Channels.Sum(channel => channel.Effects.Count),
            snapshot.InputDevices.Sum(device => device.Inputs.Sum(input => input.Effects.Count)),
            snapshot.InputDevices.Sum(device => device.Inputs.Sum(input => input.DspEffects.Count)),
            snapshot.InputDevices.Count,
            snapshot.OutputDevices.Count,
            applications.ObservedApplicationCount,
            apps.Length,
            apps.Count(app => !string.IsNullOrEmpty(app.IconData)),
            snapshot.ApplicationVersion);
    }

    /// <summary>Correlates session metadata from Core with PID-derived facts captured by the Windows adapter.</summary>
    /// <returns>Safe identity counts with no process ID, executable path, title, or state name.</returns>
    public Task<ApplicationIdentityCounts> GetApplicationIdentityCountsAsync()
    {
        IReadOnlyList<ObservedApplicationIdentity> observations = applications.GetObservedIdentities();
        // Capturing the Windows inventory runs on the thread pool so the caller's thread is not
        // blocked; observations are taken first on the calling thread.
        return Task.Run(() => ApplicationIdentityCorrelation.Compare(
            observations,
            WindowsApplicationInventory.Capture()));
    }

    private void OnProtocolCaptureStatusChanged(object? sender, ProtocolCaptureStatusChangedEventArgs arguments)
    {
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Gets whether the MessagePack listener is running.</summary>
    public bool IsRunning => server.IsRunning;

    /// <summary>Gets whether the persistent Wave Link WebSocket is connected.</summary>
    public bool IsWaveLinkConnected => client.ConnectionState == WaveLinkConnectionState.Connected;

    /// <summary>Gets the bound MessagePack port after startup succeeds.</summary>
    public ushort? Port
    {
        get
        {
            if (!server.IsRunning)
            {
                return null;
            }

            int port = server.Port;
            // A port outside 1 to 65535 reports null rather than overflowing the ushort cast.
            return port > 0 && port <= ushort.MaxValue ? checked((ushort)port) : null;
        }
    }

    /// <summary>Gets accepted persistent MessagePack clients, not transient capability probes.</summary>
    public int PersistentClientCount => server.PersistentClientCount;

    /// <summary>Raised after transport or state status changes.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Loads cached state, starts the Wave Link WebSocket supervisor, and opens the MessagePack listener.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Cached state loads before any connection so the first snapshot and heartbeat read saved
        // values.
        await state.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Subscribed on each start and removed on stop and dispose, so a restart keeps one handler.
        state.Changed += OnStateChanged;
        // The store and snapshot events must be subscribed before the first connection starts.
        await client.StartAsync(cancellationToken).ConfigureAwait(false);
        await server.StartAsync(cancellationToken).ConfigureAwait(false);
        // The heartbeat factory is set only after the server starts; heartbeats produced before
        // this use the server's default payload.
        server.SetHeartbeatPayloadFactory(_ => router.CreateHeartbeatPayload());
        // Publishes once at start, since snapshot changes that arrived before the server was
        // running were dropped.
        PublishSnapshot();
        log.Info("bridge", "bridge.core_started", "Started Core bridge server and Wave Link WebSocket supervisor.", new Dictionary<string, object?>
        {
            ["port"] = server.Port,
            ["websocketEndpoint"] = "ws://127.0.0.1:1884",
        });
    }

    /// <summary>Stops cooperative lifecycle loops before releasing the server in <see cref="DisposeAsync"/>.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // State is saved before the transports stop, so a failed save throws and leaves both
        // running.
        await state.SaveAsync(cancellationToken).ConfigureAwait(false);
        state.Changed -= OnStateChanged;
        await server.StopAsync().ConfigureAwait(false);
        await client.StopAsync(cancellationToken).ConfigureAwait(false);
        log.Info("bridge", "bridge.core_stopped", "Stopped Core bridge server and Wave Link WebSocket supervisor.");
    }

    /// <summary>Releases event handlers and owned runtime services; intended for app-lifetime shutdown.</summary>
    public async ValueTask DisposeAsync()
    {
        // Handlers are removed before disposal so late events cannot publish to a disposed server.
        client.SnapshotChanged -= OnSnapshotChanged;
        client.Diagnostic -= OnDiagnostic;
        client.ProtocolCaptureStatusChanged -= OnProtocolCaptureStatusChanged;
        state.Changed -= OnStateChanged;
        applicationIcons.Changed -= OnApplicationIconsChanged;
        applicationIcons.Dispose();
        applications.Dispose();
        synchronizer.Dispose();
        await server.DisposeAsync().ConfigureAwait(false);
        await client.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Requests a Wave Link WebSocket reconnection without stopping MessagePack clients.</summary>
    public Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        return client.ReconnectAsync(cancellationToken);
    }

    private void OnSnapshotChanged(object? sender, WaveLinkSnapshotChangedEventArgs arguments)
    {
        PublishSnapshot();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStateChanged(object? sender, EventArgs arguments)
    {
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnApplicationIconsChanged(object? sender, EventArgs arguments)
    {
        PublishSnapshot();
    }

    private void OnDiagnostic(object? sender, WaveLinkDiagnosticEventArgs arguments)
    {
        Dictionary<string, object?> details = new Dictionary<string, object?>
        {
            ["at"] = arguments.At,
            ["outcome"] = arguments.Outcome,
            ["method"] = arguments.Method,
            ["requestId"] = arguments.RequestId,
            ["error"] = arguments.Error,
            ["endpoint"] = arguments.Endpoint,
            ["channelState"] = arguments.ChannelState,
        };
        if (arguments.Error is not null)
        {
            // Only events carrying an error are logged as warnings; the rest are info with the
            // same details.
            log.Warning("wavelink." + arguments.Category, "wavelink.diagnostic", "Wave Link transport event reported an error.", null, details);
        }
        else
        {
            log.Info("wavelink." + arguments.Category, "wavelink.diagnostic", "Wave Link transport event.", details);
        }
    }

    private void PublishSnapshot()
    {
        // Snapshot events can arrive before the server starts or after it stops; those are
        // dropped.
        if (server.IsRunning)
        {
            server.PublishSnapshot(router.CreateSnapshotPayload());
        }
    }

    private sealed class CoreBridgeLogger : IBridgeLogger
    {
        private readonly JsonFileLog log;

        public CoreBridgeLogger(JsonFileLog log)
        {
            this.log = log;
        }

        public void Info(string category, string message, IReadOnlyDictionary<string, string>? details = null)
        {
            log.Info("core." + category, "bridge.info", message, ToObjectDetails(details));
        }

        public void Error(string category, Exception exception, IReadOnlyDictionary<string, string>? details = null)
        {
            log.Error("core." + category, "bridge.error", "Core bridge operation failed.", exception, ToObjectDetails(details));
        }

        private static IReadOnlyDictionary<string, object?>? ToObjectDetails(IReadOnlyDictionary<string, string>? details)
        {
            // Converts string details to the object-valued form the JSON log takes; null stays
            // null.
            return details is null ? null : details.ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
        }
    }
}
