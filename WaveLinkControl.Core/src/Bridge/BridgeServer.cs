/*
 * Accepts TCP controllers, reads length-prefixed frames, and passes each decoded request to the
 * router. The router's reply is framed back to the client. Each connection is served on its own
 * task and registered in a dictionary guarded by one lock. Connections the router marks persistent
 * also receive heartbeats on a fixed interval and coalesced snapshots. StartAsync must run before
 * pushes go out. StopAsync cancels the loops and closes every client, then waits for them.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MessagePack;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.State;

namespace WaveLinkControl.Core.Bridge;

/// <summary>
/// LAN listener for controllers. Every message is a 4-byte big-endian length followed by that many
/// bytes holding one MessagePack value, converted to and from the router's JSON at the wire. A command client gets one reply and is closed; a connection the router
/// marks persistent stays open and receives pushed snapshots and heartbeats.
/// </summary>
public sealed class BridgeServer : IAsyncDisposable
{
    /// <summary>
    /// Bounds both waiting for the per-connection write lock and the write itself.
    /// </summary>
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(5);
    private readonly IBridgeCommandRouter router;
    private readonly WaveLinkStateStore state;
    private readonly BridgeServerOptions options;
    private readonly IBridgeLogger logger;
    /// <summary>
    /// Guards connections, pendingSnapshot and snapshotScheduled. No network I/O happens while it
    /// is held.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Connection> connections = [];
    /// <summary>
    /// Set from outside after construction. While it is null, heartbeats carry only a bare
    /// LevelMeters payload.
    /// </summary>
    private Func<BridgeRuntimeState, string>? heartbeatPayloadFactory;
    private TcpListener? listener;
    private CancellationTokenSource? stopping;
    private Task background = Task.CompletedTask;
    private string? pendingSnapshot;
    private bool snapshotScheduled;

    public BridgeServer(IBridgeCommandRouter router, WaveLinkStateStore state, BridgeServerOptions options, IBridgeLogger logger)
    {
        this.router = router;
        this.state = state;
        this.options = options;
        this.logger = logger;
    }

    public event EventHandler<BridgeServerStatusChangedEventArgs>? StatusChanged;

    public bool IsRunning { get; private set; }

    public int Port { get; private set; }

    public int PersistentClientCount { get { lock (gate) return connections.Values.Count(connection => connection.IsPersistent); } }

    public void SetHeartbeatPayloadFactory(Func<BridgeRuntimeState, string> factory) => heartbeatPayloadFactory = factory;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start while running does nothing. The listener is bound to all interfaces.
        if (IsRunning) return Task.CompletedTask;
        var server = new TcpListener(IPAddress.Any, options.Port);
        try { server.Start(); }
        catch (SocketException exception) when (options.FallbackToDynamicPort && exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            logger.Info("bridge.listener", "The preferred bridge port is taken; listening on a port the system picks.");
            server = new TcpListener(IPAddress.Any, 0);
            server.Start();
        }
        listener = server;
        // Port is read back from the bound endpoint, so it reports the real port after a fallback
        // to 0.
        Port = ((IPEndPoint)server.LocalEndpoint).Port;
        stopping = new CancellationTokenSource();
        // The accept loop and the heartbeat loop share one token, and StopAsync waits on both
        // through this task.
        background = Task.WhenAll(AcceptAsync(server, stopping.Token), HeartbeatAsync(stopping.Token));
        IsRunning = true;
        logger.Info("bridge.listener", "Bridge listener started.", Count("port", Port));
        OnStatusChanged();
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!IsRunning) return;
        // Cleared first so that PublishSnapshot stops scheduling new sends once stopping begins.
        IsRunning = false;
        stopping!.Cancel();
        // Stopping the listener and closing each client unblocks pending accepts and reads.
        // Without this, the wait below could hang on a read that never completes.
        listener!.Stop();
        Connection[] open;
        lock (gate) open = [.. connections.Values];
        foreach (var connection in open) connection.Client.Close();
        // Errors from ending connections are expected during shutdown and are discarded.
        try { await Task.WhenAll(open.Select(connection => connection.Serving).Append(background)).ConfigureAwait(false); }
        catch (Exception) { }
        stopping.Dispose();
        stopping = null;
        logger.Info("bridge.listener", "Bridge listener stopped.", Count("port", Port));
        OnStatusChanged();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>Queues a snapshot for persistent clients; snapshots within the coalesce delay go out once, as the newest.</summary>
    public void PublishSnapshot(string payload)
    {
        lock (gate)
        {
            // Only the newest payload is kept. If three snapshots arrive within the delay, one
            // send goes out with the third.
            pendingSnapshot = payload;
            if (snapshotScheduled || !IsRunning) return;
            snapshotScheduled = true;
        }
        // The token is captured now. A stop during the delay ends the wait early and skips the
        // send.
        _ = SendSnapshotAsync(stopping?.Token ?? CancellationToken.None);
    }

    private async Task SendSnapshotAsync(CancellationToken token)
    {
        // A cancelled delay is caught so that the flags below are still reset.
        try { await Task.Delay(options.EffectiveSnapshotCoalesceDelay, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        string? payload;
        // The flag is cleared under the lock together with taking the payload. A later publish
        // then schedules a fresh send instead of being lost.
        lock (gate) { payload = pendingSnapshot; pendingSnapshot = null; snapshotScheduled = false; }
        if (payload is not null && !token.IsCancellationRequested) await BroadcastAsync(payload).ConfigureAwait(false);
    }

    private async Task HeartbeatAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(options.EffectiveHeartbeatInterval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            string payload;
            try
            {
                // A failing factory is logged and the loop moves on to the next tick. One bad
                // payload does not stop heartbeats.
                payload = heartbeatPayloadFactory?.Invoke(state.GetRuntimeState())
                    ?? JsonSerializer.Serialize(new BridgeResponse { Action = BridgeAction.LevelMeters, Success = true }, WireJson.Options);
            }
            catch (Exception exception)
            {
                logger.Error("bridge.broadcast", exception);
                continue;
            }
            await BroadcastAsync(payload).ConfigureAwait(false);
        }
    }

    private async Task BroadcastAsync(string payload)
    {
        Connection[] persistent;
        // The recipient list is copied under the lock and written to outside it. The frame is
        // encoded once for all recipients.
        lock (gate) persistent = [.. connections.Values.Where(connection => connection.IsPersistent)];
        var frame = Frame(payload);
        foreach (var connection in persistent)
        {
            try { await connection.WriteAsync(frame).ConfigureAwait(false); }
            catch (Exception exception)
            {
                // A client that cannot take a push in time is dropped rather than allowed to hold up the rest.
                logger.Error("bridge.broadcast", exception);
                // Closing the client makes its ServeAsync read fail, and that removes the
                // connection.
                connection.Client.Close();
            }
        }
    }

    private async Task AcceptAsync(TcpListener server, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                if (token.IsCancellationRequested) return;
                logger.Error("bridge.accept", exception);
                continue;
            }
            var connection = new Connection(client);
            lock (gate)
            {
                // The limit counts every open connection, command clients and persistent ones
                // alike. A refused client is closed without a reply.
                if (connections.Count >= options.MaximumConnections)
                {
                    client.Close();
                    logger.Info("bridge.accept", "Refused a connection past the connection limit.", Count("count", connections.Count));
                    continue;
                }
                connections[connection.Id] = connection;
                // Serving is assigned inside the lock, so any connection StopAsync copies already
                // has its task to await.
                connection.Serving = ServeAsync(connection, token);
            }
        }
    }

    private async Task ServeAsync(Connection connection, CancellationToken token)
    {
        // Makes ServeAsync return at once. Without it, the start of this method would run inside
        // the accept loop's lock.
        await Task.Yield();
        try
        {
            var stream = connection.Client.GetStream();
            var header = new byte[4];
            while (!token.IsCancellationRequested)
            {
                if (!await ReadExactlyAsync(stream, header, token).ConfigureAwait(false)) return;
                var length = BinaryPrimitives.ReadUInt32BigEndian(header);
                // The length is checked before allocating, so a large header cannot force a large
                // buffer. The logged count is clamped so the checked cast never overflows.
                if (length > options.MaximumFrameBytes)
                {
                    logger.Info("bridge.clientReceive", "Closed a connection whose frame exceeded the size limit.", Count("count", checked((int)Math.Min(length, int.MaxValue))));
                    return;
                }
                var body = new byte[length];
                // A stream that ends mid-header or mid-body closes the connection without a reply.
                if (!await ReadExactlyAsync(stream, body, token).ConfigureAwait(false)) return;

                JsonElement request = default;
                // A body that is not valid MessagePack, or not convertible to JSON, leaves the
                // request Undefined, and the router answers it with an error reply.
                try { using var document = JsonDocument.Parse(MessagePackSerializer.ConvertToJson(body)); request = document.RootElement.Clone(); }
                catch (Exception exception) when (exception is JsonException or MessagePackSerializationException) { }
                BridgeRouterResult result;
                // If the router itself throws, the connection is closed without any reply.
                try { result = await router.HandleAsync(new BridgeRequestContext(connection.Id, connection.IsPersistent, request), token).ConfigureAwait(false); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    logger.Error("bridge.request", exception);
                    return;
                }
                // The flag is set before the reply is written, so the connection can receive
                // broadcasts from then on.
                if (result.MarkPersistent && !connection.IsPersistent)
                {
                    connection.IsPersistent = true;
                    logger.Info("bridge.client", "A controller connection became persistent.", Count("count", PersistentClientCount));
                    OnStatusChanged();
                }
                await connection.WriteAsync(Frame(result.ResponseJson)).ConfigureAwait(false);
                // A command client gets exactly one reply. A persistent client keeps sending
                // requests on the same stream.
                if (!connection.IsPersistent) return;
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Only a connection that ends while the server runs is logged. Shutdown closes are
            // silent.
            if (!token.IsCancellationRequested) logger.Info("bridge.clientReceive", "A controller connection ended.", null);
        }
        finally
        {
            // Removal happens even after an error, which frees a slot under the connection limit.
            lock (gate) connections.Remove(connection.Id);
            connection.Client.Close();
            if (connection.IsPersistent)
            {
                logger.Info("bridge.client", "A persistent controller connection closed.", Count("count", PersistentClientCount));
                OnStatusChanged();
            }
        }
    }

    /// <summary>
    /// Returns false when the peer closes before the buffer is full, including after a partial
    /// read.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            if (count == 0) return false;
            read += count;
        }
        return true;
    }

    /// <summary>
    /// For example, a 10-byte body is sent as 00 00 00 0A followed by those 10 bytes.
    /// </summary>
    private static byte[] Frame(string payload)
    {
        var body = MessagePackSerializer.ConvertFromJson(payload);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    private static Dictionary<string, string> Count(string key, int value) => new() { [key] = value.ToString(CultureInfo.InvariantCulture) };

    private void OnStatusChanged()
    {
        // A failing subscriber is logged. It cannot break start, stop or connection handling.
        try { StatusChanged?.Invoke(this, new BridgeServerStatusChangedEventArgs(IsRunning, Port, PersistentClientCount, state.GetRuntimeState())); }
        catch (Exception exception) { logger.Error("bridge.listener", exception); }
    }

    private sealed class Connection(TcpClient client)
    {
        private readonly SemaphoreSlim writing = new(1, 1);
        public Guid Id { get; } = Guid.NewGuid();
        public TcpClient Client { get; } = client;
        /// <summary>
        /// Volatile because the serving task writes the flag while broadcast and count reads come
        /// from other threads.
        /// </summary>
        public volatile bool IsPersistent;
        public Task Serving { get; set; } = Task.CompletedTask;

        /// <summary>Replies, snapshots and heartbeats share the stream, so their frames are written one at a time.</summary>
        public async Task WriteAsync(byte[] frame)
        {
            using var timeout = new CancellationTokenSource(WriteTimeout);
            // A timeout while waiting or writing throws OperationCanceledException to the caller,
            // and BroadcastAsync then drops the connection.
            await writing.WaitAsync(timeout.Token).ConfigureAwait(false);
            try { await Client.GetStream().WriteAsync(frame, timeout.Token).ConfigureAwait(false); }
            finally { writing.Release(); }
        }
    }
}
