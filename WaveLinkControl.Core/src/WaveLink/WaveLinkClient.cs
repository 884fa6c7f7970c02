/*
 * Keeps a JSON-RPC session with Wave Link over one WebSocket and mirrors the mixer state in an
 * immutable WaveLinkSnapshot. StartAsync launches a supervisor loop that resolves the endpoint,
 * connects, starts the receive loop, loads application info, mixes, channels and devices,
 * subscribes to channel meters, then waits for the session to end before trying again. Outgoing
 * requests share the socket under a send semaphore and are matched to replies through a dictionary
 * keyed by an incrementing id. The receive loop either completes those waiters or applies
 * notifications to the snapshot. Snapshot changes go through Publish under the gate lock and raise
 * SnapshotChanged after it, except meter readings, and a capture object records each frame sent
 * and received.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.State;
using System.Text.Json.Nodes;
using Channel = WaveLinkControl.Core.Protocol.Channel;

namespace WaveLinkControl.Core.WaveLink;

/// <summary>
/// Published by the client: Connecting before each attempt and after each lost session, Connected
/// once LoadAsync succeeds, and Disconnected after StopAsync.
/// </summary>
public enum WaveLinkConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>
/// Lifecycle of a protocol traffic capture; Failed and Completed both end a capture.
/// </summary>
public enum ProtocolCapturePhase
{
    Idle,
    Capturing,
    Completed,
    Failed
}

/// <summary>
/// Immutable view of the mixer state. Mixes and ApplicationVersion are init-only so existing
/// positional construction keeps working.
/// </summary>
public sealed record WaveLinkSnapshot(
    WaveLinkConnectionState ConnectionState,
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<ElgatoInputDevice> InputDevices,
    IReadOnlyList<ElgatoOutputDevice> OutputDevices,
    IReadOnlyList<ChannelLevelMeterSnapshot> ChannelMeters,
    DateTimeOffset? LastLiveSnapshotAt,
    DateTimeOffset? LastRetryAt)
{
    /// <summary>
    /// Replaced by LoadAsync and by mix notifications, and used by WithMixNames to fill in the
    /// names and images of the mixes each channel lists.
    /// </summary>
    public IReadOnlyList<Mix> Mixes { get; init; } = Array.Empty<Mix>();
    public string? ApplicationVersion { get; init; }

    /// <summary>
    /// Shared starting value: disconnected, with empty lists and no timestamps. Mixes defaults to
    /// empty, and ApplicationVersion stays null.
    /// </summary>
    public static readonly WaveLinkSnapshot Empty = new(
        WaveLinkConnectionState.Disconnected,
        Array.Empty<Channel>(),
        Array.Empty<ElgatoInputDevice>(),
        Array.Empty<ElgatoOutputDevice>(),
        Array.Empty<ChannelLevelMeterSnapshot>(),
        null,
        null);
}

public sealed class WaveLinkSnapshotChangedEventArgs : EventArgs
{
    public WaveLinkSnapshotChangedEventArgs(WaveLinkSnapshot snapshot) => Snapshot = snapshot;
    public WaveLinkSnapshot Snapshot { get; }
}

/// <summary>
/// Carries the raw params of a notification. The JsonElement is only valid while the document that
/// produced it is still alive.
/// </summary>
public sealed class WaveLinkNotificationEventArgs : EventArgs
{
    public WaveLinkNotificationEventArgs(string method, JsonElement parameters)
    {
        Method = method;
        Parameters = parameters;
    }

    public string Method { get; }
    public JsonElement Parameters { get; }
}

/// <summary>
/// At is stamped in UTC when the event is built, not when the reported exchange happened. All other
/// fields are optional.
/// </summary>
public sealed class WaveLinkDiagnosticEventArgs : EventArgs
{
    public WaveLinkDiagnosticEventArgs(string category, string outcome, string? method = null, int? requestId = null, string? error = null, string? endpoint = null, ChannelStateDiagnostic? channelState = null)
    {
        At = DateTimeOffset.UtcNow;
        Category = category;
        Outcome = outcome;
        Method = method;
        RequestId = requestId;
        Error = error;
        Endpoint = endpoint;
        ChannelState = channelState;
    }

    public DateTimeOffset At { get; }
    public string Category { get; }
    public string Outcome { get; }
    public string? Method { get; }
    public int? RequestId { get; }
    public string? Error { get; }
    public string? Endpoint { get; }
    public ChannelStateDiagnostic? ChannelState { get; }
}

/// <summary>
/// Keeps one WebSocket JSON-RPC connection to Wave Link. A supervisor connects, loads the mixer
/// state into Snapshot and retries after a loss; notifications keep the snapshot current.
/// </summary>
public sealed class WaveLinkClient : IWaveLinkClient
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive matching when reading;
    /// nulls are left out, so a request with null parameters sends no params field.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// A reply has ten seconds to arrive once the frame is sent; a timeout is reported and rethrown
    /// to the caller.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Pause between a lost session and the next attempt; it is skipped after ReconnectAsync and
    /// cut short by stop.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limit on one reassembled incoming message, 16 MiB; going past it throws in ReceiveAsync and
    /// ends the session.
    /// </summary>
    private const int MaximumMessageBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Called on every connection attempt, not once at construction.
    /// </summary>
    private readonly Func<Uri> webSocketUriResolver;
    private readonly WaveLinkProtocolCapture capture = new();
    /// <summary>
    /// Reply waiters by request id: RequestAsync adds and removes its own entry, Dispatch completes
    /// it, and the supervisor faults all that remain when a session ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Lets one send run at a time on the shared socket, since a ClientWebSocket allows a single
    /// send in flight.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    /// <summary>
    /// Guards snapshot, running, connection, socket and reconnectRequested.
    /// </summary>
    private readonly object gate = new();
    private WaveLinkSnapshot snapshot = WaveLinkSnapshot.Empty;
    /// <summary>
    /// Non-null while started; StartAsync checks it so that a second start does nothing, and
    /// StopAsync takes it to cancel the supervisor.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Token source of the current attempt, linked to running, so that cancelling it drops one
    /// session without stopping the loop.
    /// </summary>
    private CancellationTokenSource? connection;
    private Task supervisor = Task.CompletedTask;
    /// <summary>
    /// Set from a successful connect until the attempt's cleanup; RequestAsync throws while it is
    /// null.
    /// </summary>
    private ClientWebSocket? socket;
    private bool reconnectRequested;
    /// <summary>
    /// Incremented with Interlocked, so the first id sent is 1; it keeps counting across
    /// reconnects.
    /// </summary>
    private int nextId;

    public WaveLinkClient(Func<Uri> webSocketUriResolver)
    {
        this.webSocketUriResolver = webSocketUriResolver;
        // Capture status events are raised again with this client as the sender.
        capture.StatusChanged += (_, arguments) => ProtocolCaptureStatusChanged?.Invoke(this, arguments);
    }

    public event EventHandler<ProtocolCaptureStatusChangedEventArgs>? ProtocolCaptureStatusChanged;
    public event EventHandler<WaveLinkSnapshotChangedEventArgs>? SnapshotChanged;
    public event EventHandler<WaveLinkNotificationEventArgs>? NotificationReceived;
    public event EventHandler<WaveLinkDiagnosticEventArgs>? Diagnostic;

    public ProtocolCaptureStatus ProtocolCaptureStatus => capture.Status;

    /// <summary>
    /// Reads under the lock to get the latest published record, which callers may keep because it
    /// is immutable.
    /// </summary>
    public WaveLinkSnapshot Snapshot { get { lock (gate) return snapshot; } }

    public WaveLinkConnectionState ConnectionState => Snapshot.ConnectionState;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (running is not null) return Task.CompletedTask;
            running = new CancellationTokenSource();
            var token = running.Token;
            // Started with CancellationToken.None so the supervisor task is not skipped; the loop
            // watches its own token, and the caller's token is not used.
            supervisor = Task.Run(() => SuperviseAsync(token), CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? stopping;
        Task task;
        // Swapped out under the lock so a concurrent stop sees null and returns, and a later
        // StartAsync can start a new supervisor.
        lock (gate) { stopping = running; running = null; task = supervisor; }
        if (stopping is null) return;
        stopping.Cancel();
        // If the caller's token cancels this wait, the source is still disposed, but Disconnected
        // is not published.
        try { await task.WaitAsync(cancellationToken).ConfigureAwait(false); }
        finally { stopping.Dispose(); }
        Publish(current => current with { ConnectionState = WaveLinkConnectionState.Disconnected });
    }

    public Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Reconnecting a client that is not running just starts it.
            if (running is null) return StartAsync(cancellationToken);
            // The supervisor sees the dropped connection and connects again without its retry delay.
            reconnectRequested = true;
            connection?.Cancel();
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        await capture.DisposeAsync().ConfigureAwait(false);
    }

    public async Task<ProtocolCaptureStatus> StartProtocolCaptureAsync(string artifactPath, CancellationToken cancellationToken = default)
    {
        // A capture needs a live connection; the capture object itself reports the rejection
        // reason.
        if (ConnectionState != WaveLinkConnectionState.Connected) return capture.RejectStart("notConnected");
        var status = capture.Start(artifactPath, cancellationToken);
        if (status.Phase != ProtocolCapturePhase.Capturing) return status;
        // The read-only discovery queries put a full picture of the protocol into the capture.
        try { await LoadAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) { }
        // Load errors are ignored unless they are cancellation of the caller's token; the status
        // returned is the one after the load attempt.
        return capture.Status;
    }

    public Task StopProtocolCaptureAsync() => capture.StopAsync();

    /// <summary>
    /// Public calls go through CallAsync and throw InvalidOperationException while no socket is
    /// connected.
    /// </summary>
    public Task<WaveLinkRpcResult> GetMixesAsync(CancellationToken cancellationToken = default) => CallAsync("getMixes", null, cancellationToken);

    public Task<WaveLinkRpcResult> GetChannelsAsync(CancellationToken cancellationToken = default) => CallAsync("getChannels", null, cancellationToken);

    public Task<WaveLinkRpcResult> GetInputDevicesAsync(CancellationToken cancellationToken = default) => CallAsync("getInputDevices", null, cancellationToken);

    public Task<WaveLinkRpcResult> GetOutputDevicesAsync(CancellationToken cancellationToken = default) => CallAsync("getOutputDevices", null, cancellationToken);

    public Task<WaveLinkRpcResult> SetChannelAsync(SetChannelParameters parameters, CancellationToken cancellationToken = default) => CallAsync("setChannel", parameters, cancellationToken);

    public Task<WaveLinkRpcResult> SetInputDeviceAsync(SetInputDeviceParameters parameters, CancellationToken cancellationToken = default) => CallAsync("setInputDevice", parameters, cancellationToken);

    public Task<WaveLinkRpcResult> SetOutputDeviceAsync(SetOutputDeviceParameters parameters, CancellationToken cancellationToken = default) => CallAsync("setOutputDevice", parameters, cancellationToken);

    /// <summary>
    /// Serialises to params {"appId":…,"channelId":…}.
    /// </summary>
    public Task<WaveLinkRpcResult> AddToChannelAsync(string appId, string channelId, CancellationToken cancellationToken = default) =>
        CallAsync("addToChannel", new { appId, channelId }, cancellationToken);

    public Task<WaveLinkRpcResult> SetFocusedApplicationSubscriptionAsync(bool isEnabled, CancellationToken cancellationToken = default) =>
        CallAsync("setSubscription", new { focusedAppChanged = new { isEnabled } }, cancellationToken);

    /// <summary>
    /// Serialises to params {"levelMeterChanged":{"type":"channel","id":…,"isEnabled":…}}.
    /// </summary>
    public Task<WaveLinkRpcResult> SetChannelMeterSubscriptionAsync(string channelId, bool isEnabled, CancellationToken cancellationToken = default) =>
        CallAsync("setSubscription", new { levelMeterChanged = new { type = "channel", id = channelId, isEnabled } }, cancellationToken);

    private async Task SuperviseAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // One linked source per attempt: cancelling it ends this session only, while
            // cancelling token ends the whole loop.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            string? endpoint = null;
            Task? receiving = null;
            try
            {
                // Reset here so a reconnect request from an earlier session does not skip the
                // delay after this one.
                lock (gate) { connection = attempt; reconnectRequested = false; }
                // Resolved on every attempt, so a port Wave Link moved to is picked up.
                var uri = webSocketUriResolver();
                endpoint = uri.ToString();
                Publish(current => current with { ConnectionState = WaveLinkConnectionState.Connecting, LastRetryAt = DateTimeOffset.UtcNow });
                Report("waveLink.websocket", "connectAttempt", endpoint: endpoint);
                using var webSocket = new ClientWebSocket();
                // Wave Link answers 401 to a handshake without this origin.
                webSocket.Options.SetRequestHeader("Origin", "streamdeck://");
                await webSocket.ConnectAsync(uri, attempt.Token).ConfigureAwait(false);
                lock (gate) socket = webSocket;
                // Started before LoadAsync because the replies to the load requests are delivered
                // through this loop.
                receiving = ReceiveAsync(webSocket, attempt.Token);
                await LoadAsync(attempt.Token).ConfigureAwait(false);
                Report("waveLink.websocket", "connected", endpoint: endpoint);
                // Not awaited; the meter subscriptions run while the session waits on the receive
                // loop and stop when the attempt is cancelled.
                _ = SubscribeMetersAsync(attempt.Token);
                // The session lasts until the socket closes, a read fails, or the attempt is
                // cancelled.
                await receiving.ConfigureAwait(false);
                Report("waveLink.websocket", "disconnect", endpoint: endpoint);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // An attempt cancelled by ReconnectAsync is not reported as an error; errors
                // during stop fall to the second catch and are dropped.
                if (!attempt.IsCancellationRequested)
                    Report("waveLink.websocket", "sessionError", error: exception.GetType().Name, endpoint: endpoint);
            }
            catch (Exception) { }
            finally
            {
                // Cleared first so that new requests fail at once instead of using a closing
                // socket.
                lock (gate) { socket = null; connection = null; }
                // Cancels the receive loop and the meter subscriptions before waiting for the loop
                // to finish.
                attempt.Cancel();
                if (receiving is not null) try { await receiving.ConfigureAwait(false); } catch { }
                // Requests still waiting fail straight away instead of running into their
                // ten-second timeout.
                foreach (var request in pending.Values) request.TrySetException(new WebSocketException("The Wave Link connection closed."));
            }

            if (token.IsCancellationRequested) break;
            bool immediate;
            // Example: ReconnectAsync during a session sets this flag and cancels the attempt, so
            // the loop goes round again without RetryDelay.
            lock (gate) immediate = reconnectRequested;
            // Connecting is published after each session end, so subscribers see the loss before
            // any delay.
            Publish(current => current with { ConnectionState = WaveLinkConnectionState.Connecting, LastRetryAt = DateTimeOffset.UtcNow });
            if (immediate) continue;
            Report("waveLink.websocket", "reconnectScheduled", endpoint: endpoint);
            // Stop cancels the delay, and the loop condition then exits.
            try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>Loads the application version, mix catalogue, channels and devices, then publishes them as live.</summary>
    private async Task LoadAsync(CancellationToken token)
    {
        // Read as a raw element because WaveLinkRpcResult has no field for the version.
        var info = await RequestAsync("getApplicationInfo", null, token).ConfigureAwait(false);
        // Each list falls back to empty when its reply lacks it, so a partial reply still yields a
        // Connected snapshot.
        var mixes = (await CallAsync("getMixes", null, token).ConfigureAwait(false)).Mixes ?? [];
        var channels = (await CallAsync("getChannels", null, token).ConfigureAwait(false)).Channels ?? [];
        var inputs = (await CallAsync("getInputDevices", null, token).ConfigureAwait(false)).InputDevices ?? [];
        var outputs = (await CallAsync("getOutputDevices", null, token).ConfigureAwait(false)).OutputDevices ?? [];
        // The version is kept only when it is a string that IsSafeVersion accepts; otherwise it is
        // null.
        var version = info.ValueKind == JsonValueKind.Object && info.TryGetProperty("version", out var value) && value.ValueKind == JsonValueKind.String
            && ProtocolFrameSanitizer.IsSafeVersion(value.GetString()!) ? value.GetString() : null;
        // All loaded values go out in one change marked Connected, which also stamps
        // LastLiveSnapshotAt.
        var loaded = Publish(current => current with
        {
            ConnectionState = WaveLinkConnectionState.Connected,
            Channels = WithMixNames(channels, mixes),
            Mixes = mixes,
            InputDevices = inputs,
            OutputDevices = outputs,
            ApplicationVersion = version,
        });
        Report("waveLink.channels", "snapshot", channelState: Describe(loaded));
    }

    private async Task SubscribeMetersAsync(CancellationToken token)
    {
        // Uses the channels just loaded; channels that appear later are not subscribed by this
        // method.
        foreach (var channel in Snapshot.Channels)
        {
            // A failure on one channel moves on to the next, unless the attempt was cancelled.
            try { await SetChannelMeterSubscriptionAsync(channel.Id, true, token).ConfigureAwait(false); }
            catch (Exception) { if (token.IsCancellationRequested) return; }
        }
    }

    private async Task<WaveLinkRpcResult> CallAsync(string method, object? parameters, CancellationToken token)
    {
        var result = await RequestAsync(method, parameters, token).ConfigureAwait(false);
        // A result that is not an object, such as null or a missing result, yields an empty result
        // with every field null.
        return result.ValueKind != JsonValueKind.Object ? new WaveLinkRpcResult() : new WaveLinkRpcResult
        {
            Channels = Read<Channel[]>(result, "channels"),
            Mixes = Read<Mix[]>(result, "mixes"),
            InputDevices = Read<ElgatoInputDevice[]>(result, "inputDevices"),
            OutputDevices = Read<ElgatoOutputDevice[]>(result, "outputDevices"),
            // Early Wave Link builds send mainOutput as a plain device id string.
            MainOutput = result.TryGetProperty("mainOutput", out var main) && main.ValueKind == JsonValueKind.Object ? main.Deserialize<ElgatoMainOutputDevice>(Json) : null,
            Id = result.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
            IsMuted = result.TryGetProperty("isMuted", out var muted) && muted.ValueKind is JsonValueKind.True or JsonValueKind.False ? muted.GetBoolean() : null,
            Level = result.TryGetProperty("level", out var level) && level.ValueKind == JsonValueKind.Number ? level.GetDouble() : null,
        };
    }

    private async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken token)
    {
        ClientWebSocket webSocket;
        // The socket is taken once; if the session ends after this, the supervisor's cleanup fails
        // this request.
        lock (gate) webSocket = socket ?? throw new InvalidOperationException("Wave Link is not connected.");
        var id = Interlocked.Increment(ref nextId);
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", id, method, @params = parameters }, Json);
        // Asynchronous continuations keep the receive loop from running the caller's code inline
        // when it sets the result.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that comes back quickly still finds its waiter.
        pending[id] = reply;
        try
        {
            await sendLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Recorded inside the send lock, so the capture keeps frames in send order.
                capture.Record("sent", frame);
                await webSocket.SendAsync(frame, WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            }
            finally { sendLock.Release(); }

            JsonElement response;
            // The ten-second limit starts only once the send has completed.
            try { response = await reply.Task.WaitAsync(RequestTimeout, token).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                Report("waveLink.rpc", "timeout", method, id);
                throw;
            }
            // A JSON-RPC error object becomes a WaveLinkRpcException carrying the deserialised
            // error, after its code is reported.
            if (response.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                var rpcError = error.Deserialize<WaveLinkRpcError>(Json) ?? new WaveLinkRpcError();
                Report("waveLink.rpc", "errorResponse", method, id, rpcError.Code.ToString(System.Globalization.CultureInfo.InvariantCulture));
                throw new WaveLinkRpcException(rpcError);
            }
            // A reply with no result gives a default element with ValueKind Undefined, which
            // CallAsync turns into an empty result.
            return response.TryGetProperty("result", out var result) ? result : default;
        }
        catch (Exception exception) when (exception is not WaveLinkRpcException and not TimeoutException && !token.IsCancellationRequested)
        {
            // Errors other than RPC errors and timeouts are reported here unless the caller
            // cancelled; in every outcome the finally removes the waiter.
            Report("waveLink.rpc", "requestError", method, id, exception.GetType().Name);
            throw;
        }
        finally { pending.TryRemove(id, out _); }
    }

    private async Task ReceiveAsync(ClientWebSocket webSocket, CancellationToken token)
    {
        // One growing buffer per session, reused for each message after ResetWrittenCount.
        var buffer = new ArrayBufferWriter<byte>();
        while (webSocket.State == WebSocketState.Open)
        {
            // Asks for at least 16 KiB of free space per read, so a large message arrives over
            // several reads into the same buffer.
            var result = await webSocket.ReceiveAsync(buffer.GetMemory(16 * 1024), token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return;
            buffer.Advance(result.Count);
            // Checked after each fragment: a message one byte over 16 MiB throws on the read that
            // crosses the limit, and the supervisor ends the session.
            if (buffer.WrittenCount > MaximumMessageBytes) throw new InvalidDataException("A Wave Link message exceeded the size limit.");
            if (!result.EndOfMessage) continue;
            capture.Record("received", buffer.WrittenMemory);
            // Only decoding errors are caught here; an exception of another type, including one
            // from an event handler, ends the receive loop.
            try { Dispatch(buffer.WrittenMemory); }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
            {
                Report("waveLink.websocket", "messageDecodeError", error: exception.GetType().Name);
            }
            // Reset after every message, including one that failed to decode.
            buffer.ResetWrittenCount();
        }
    }

    private void Dispatch(ReadOnlyMemory<byte> message)
    {
        // Disposed on return, which is why replies and params are cloned before they leave this
        // method.
        using var document = JsonDocument.Parse(message);
        var root = document.RootElement;
        // A numeric id with no method marks a reply; an id that does not fit an Int32 or has no
        // waiter is dropped.
        if (root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && !root.TryGetProperty("method", out _))
        {
            if (id.TryGetInt32(out var requestId) && pending.TryGetValue(requestId, out var reply)) reply.TrySetResult(root.Clone());
            return;
        }
        if (!root.TryGetProperty("method", out var methodValue) || methodValue.ValueKind != JsonValueKind.String) return;
        var method = methodValue.GetString()!;
        // A notification without params gets a default element; only object params change the
        // snapshot, but NotificationReceived is raised either way.
        var parameters = root.TryGetProperty("params", out var value) ? value.Clone() : default;
        if (parameters.ValueKind == JsonValueKind.Object) Apply(method, parameters);
        NotificationReceived?.Invoke(this, new WaveLinkNotificationEventArgs(method, parameters));
    }

    /// <summary>
    /// Full lists replace what the snapshot holds; single-item notifications are partial and are
    /// merged by id. Meter readings update the snapshot without raising SnapshotChanged: they are
    /// many a second, and the bridge heartbeat carries them.
    /// </summary>
    private void Apply(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "channelsChanged":
                Publish(current => current with { Channels = WithMixNames(Read<Channel[]>(parameters, "channels") ?? [], current.Mixes) });
                break;
            case "channelChanged":
                var merged = Publish(current => current with { Channels = WithMixNames(MergeById(current.Channels, parameters), current.Mixes) });
                Report("waveLink.channels", "channelsNotification", method, channelState: Describe(merged));
                break;
            case "mixesChanged":
                Publish(current => WithMixes(current, Read<Mix[]>(parameters, "mixes") ?? []));
                break;
            case "mixChanged":
                Publish(current => WithMixes(current, MergeById(current.Mixes, parameters)));
                break;
            case "inputDevicesChanged":
                Publish(current => current with { InputDevices = Read<ElgatoInputDevice[]>(parameters, "inputDevices") ?? [] });
                break;
            case "inputDeviceChanged":
                // Device patches merge their inputs list by id: a patch
                // {"id":"d1","inputs":[{"id":"i2","isMuted":true}]} changes only input i2 of
                // device d1.
                Publish(current => current with { InputDevices = MergeById(current.InputDevices, parameters, "inputs") });
                break;
            case "outputDevicesChanged":
                // Unlike the other list notifications, a missing outputDevices array keeps the
                // current list instead of clearing it.
                Publish(current => current with { OutputDevices = Read<ElgatoOutputDevice[]>(parameters, "outputDevices") ?? current.OutputDevices });
                break;
            case "outputDeviceChanged":
                Publish(current => current with { OutputDevices = MergeById(current.OutputDevices, parameters, "outputs") });
                break;
            case "levelMeterChanged":
                var meters = (Read<ChannelLevelMeterSnapshot[]>(parameters, "channels") ?? []).Concat(Read<ChannelLevelMeterSnapshot[]>(parameters, "mixes") ?? []);
                lock (gate)
                {
                    // Merged by id, so a reading for some meters leaves the others in place;
                    // channel and mix meters share one map.
                    var byId = snapshot.ChannelMeters.ToDictionary(meter => meter.Id, StringComparer.Ordinal);
                    foreach (var meter in meters) byId[meter.Id] = meter;
                    // Assigned directly instead of through Publish, so LastLiveSnapshotAt is not
                    // refreshed either.
                    snapshot = snapshot with { ChannelMeters = [.. byId.Values] };
                }
                break;
        }
    }

    private WaveLinkSnapshot Publish(Func<WaveLinkSnapshot, WaveLinkSnapshot> change)
    {
        WaveLinkSnapshot next;
        lock (gate)
        {
            // The change runs under the lock, so it sees the latest snapshot and concurrent
            // changes cannot overwrite each other.
            next = change(snapshot);
            // Each change published while Connected refreshes LastLiveSnapshotAt, including merges
            // of a single item.
            if (next.ConnectionState == WaveLinkConnectionState.Connected) next = next with { LastLiveSnapshotAt = DateTimeOffset.UtcNow };
            snapshot = next;
        }
        // Raised after the lock is released, with the record just stored.
        SnapshotChanged?.Invoke(this, new WaveLinkSnapshotChangedEventArgs(next));
        return next;
    }

    private void Report(string category, string outcome, string? method = null, int? requestId = null, string? error = null, string? endpoint = null, ChannelStateDiagnostic? channelState = null)
    {
        // Handler exceptions are swallowed so a diagnostic listener cannot break a session or
        // request.
        try { Diagnostic?.Invoke(this, new WaveLinkDiagnosticEventArgs(category, outcome, method, requestId, error, endpoint, channelState)); }
        catch { }
    }

    private static ChannelStateDiagnostic Describe(WaveLinkSnapshot value)
    {
        // Flattens every channel's mix list so that the mix counts below cover all channels
        // together.
        var channelMixes = value.Channels.SelectMany(channel => channel.Mixes).ToArray();
        return new ChannelStateDiagnostic(
            value.Channels.Count,
            channelMixes.Length,
            value.Channels.Count(channel => !string.IsNullOrEmpty(channel.Image?.ImgData)),
            MixCatalogCount: value.Mixes.Count,
            ChannelMixesWithNames: channelMixes.Count(mix => !string.IsNullOrWhiteSpace(mix.Name)),
            ChannelEffectCount: value.Channels.Sum(channel => channel.Effects.Count),
            InputSoftwareEffectCount: value.InputDevices.Sum(device => device.Inputs.Sum(input => input.Effects.Count)),
            InputDspEffectCount: value.InputDevices.Sum(device => device.Inputs.Sum(input => input.DspEffects.Count)),
            UnresolvedMixNameCount: channelMixes.Count(mix => string.IsNullOrWhiteSpace(mix.Name)));
    }

    private static WaveLinkSnapshot WithMixes(WaveLinkSnapshot current, IReadOnlyList<Mix> mixes) =>
        current with { Mixes = mixes, Channels = WithMixNames(current.Channels, mixes) };

    /// <summary>Channels list their mixes by id only; names and images come from the mix catalogue.</summary>
    private static IReadOnlyList<Channel> WithMixNames(IReadOnlyList<Channel> channels, IReadOnlyList<Mix> catalogue)
    {
        // Grouped first so a duplicate mix id in the catalogue keeps its first entry instead of
        // making ToDictionary throw.
        var byId = catalogue.GroupBy(mix => mix.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // A mix id that is not in the catalogue keeps its own name and image.
        return [.. channels.Select(channel => channel with
        {
            Mixes = [.. channel.Mixes.Select(mix => byId.TryGetValue(mix.Id, out var known) ? mix with { Name = known.Name, Image = known.Image } : mix)],
        })];
    }

    /// <summary>
    /// Returns null unless the property exists and is an array, leaving the fallback to each
    /// caller.
    /// </summary>
    private static T? Read<T>(JsonElement parent, string property) where T : class =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.Deserialize<T>(Json) : null;

    /// <summary>
    /// Overlays the fields a partial notification carries onto the item with its id (appending an
    /// unknown id); entries of the nested list, such as a device's inputs, are merged by id too.
    /// </summary>
    private static T[] MergeById<T>(IReadOnlyList<T> items, JsonElement patch, string? nested = null)
    {
        // Goes through JsonNode so a patch can overlay any property without code for each type,
        // then deserialises back to T.
        var list = JsonSerializer.SerializeToNode(items, Json)!.AsArray();
        Upsert(list, patch, nested);
        return list.Deserialize<T[]>(Json) ?? [];
    }

    private static void Upsert(JsonArray list, JsonElement patch, string? nested)
    {
        // A patch without a string id is ignored.
        if (patch.ValueKind != JsonValueKind.Object || !patch.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return;
        // Matches by ordinal equality on id, and the first matching item wins.
        var target = list.OfType<JsonObject>().FirstOrDefault(item => item["id"]?.GetValue<string>() == id.GetString());
        if (target is null)
        {
            // An unknown id is appended as a new item built from the whole patch.
            list.Add(JsonNode.Parse(patch.GetRawText()));
            return;
        }
        foreach (var property in patch.EnumerateObject())
        {
            // Only the named nested array is merged item by item; any other property, including
            // other arrays, replaces the target's value, as does the nested array when the target
            // has none.
            if (property.Name == nested && property.Value.ValueKind == JsonValueKind.Array && target[property.Name] is JsonArray children)
                foreach (var child in property.Value.EnumerateArray()) Upsert(children, child, null);
            else
                target[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }
    }
}
