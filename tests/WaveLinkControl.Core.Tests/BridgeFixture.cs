/*
 * Assembles a running bridge for tests: a connected StandInFixture client, a state store in a
 * fresh temp directory, the command, synchronizer, discovery and icon objects, a router over them,
 * and a BridgeServer. Client snapshot changes are published through the server, and the router
 * builds heartbeats. Requests travel as a 4-byte big-endian length followed by a MessagePack body;
 * tests write them as JSON and read replies back as JSON.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;
using MessagePack;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.Presets;
using WaveLinkControl.Core.State;
using WaveLinkControl.Core.WaveLink;

namespace WaveLinkControl.Core.Tests;

/// <summary>The bridge joined to the client and the Wave Link stand-in the way the Windows host joins them.</summary>
internal sealed class BridgeFixture : IAsyncDisposable
{
    private sealed class NoIcons : IApplicationIconSource
    {
        /// <summary>
        /// Answers null for every id, so no application gets icon data here.
        /// </summary>
        public string ResolveIcon(string applicationId, string applicationName) => null!;
    }

    private readonly WaveLinkStateSynchronizer synchronizer;
    private readonly WaveLinkApplicationDiscovery applications;
    /// <summary>
    /// One cache instance is shared by discovery and the router, and it is disposed in
    /// DisposeAsync.
    /// </summary>
    private readonly ApplicationIconCache icons = new(new NoIcons());

    private BridgeFixture(StandInFixture waveLink)
    {
        WaveLink = waveLink;
        State = new WaveLinkStateStore(Directory.CreateTempSubdirectory().FullName);
        var commands = new WaveLinkClientCommands(waveLink.Client);
        synchronizer = new WaveLinkStateSynchronizer(waveLink.Client, State);
        applications = new WaveLinkApplicationDiscovery(waveLink.Client, icons: icons);
        // Server is still unassigned at this point; the lambda reads it when called, not now.
        var router = new BridgeCommandRouter(commands, new PresetExecutor(commands), State, () => false, () => Server!.PersistentClientCount,
            () => waveLink.Client.ConnectionState == WaveLinkConnectionState.Connected, NullBridgeLogger.Instance, applications, icons);
        // BridgeTests exceeds the 64 KiB frame limit with a 1 MiB length header. The short
        // coalesce and heartbeat intervals keep pushes quick.
        Server = new BridgeServer(router, State, new BridgeServerOptions(MaximumFrameBytes: 64 * 1024, SnapshotCoalesceDelay: TimeSpan.FromMilliseconds(50), HeartbeatInterval: TimeSpan.FromMilliseconds(300)), NullBridgeLogger.Instance);
        // Publishes only while the server runs, since the client is already connected and may
        // raise changes before StartAsync.
        waveLink.Client.SnapshotChanged += (_, _) => { if (Server.IsRunning) Server.PublishSnapshot(router.CreateSnapshotPayload()); };
        Server.SetHeartbeatPayloadFactory(_ => router.CreateHeartbeatPayload());
    }

    public StandInFixture WaveLink { get; }
    public WaveLinkStateStore State { get; }
    public BridgeServer Server { get; }

    public static async Task<BridgeFixture> StartedAsync()
    {
        var fixture = new BridgeFixture(await StandInFixture.ConnectedAsync());
        await fixture.Server.StartAsync(CancellationToken.None);
        return fixture;
    }

    /// <summary>A request written as JSON, encoded the way controllers send it.</summary>
    public static byte[] Pack(string json) => MessagePackSerializer.ConvertFromJson(json);

    /// <summary>Opens a controller connection and sends one request frame.</summary>
    public Task<NetworkStream> SendAsync(string json) => SendAsync(Pack(json));

    /// <summary>
    /// Each call opens a new connection; the caller owns the returned stream.
    /// </summary>
    public async Task<NetworkStream> SendAsync(byte[] body)
    {
        var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", Server.Port);
        var stream = client.GetStream();
        await WriteFrameAsync(stream, body);
        return stream;
    }

    public Task<JsonElement> RequestAsync(string json) => RequestAsync(Pack(json));

    public async Task<JsonElement> RequestAsync(byte[] body)
    {
        await using var stream = await SendAsync(body);
        return (await ReadFrameAsync(stream))!.Value;
    }

    /// <summary>
    /// length overrides the header, so a test can announce a size that differs from the body.
    /// </summary>
    public static async Task WriteFrameAsync(Stream stream, byte[] body, uint? length = null)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, length ?? (uint)body.Length);
        await stream.WriteAsync(header.Concat(body).ToArray());
    }

    /// <summary>The next frame, or null once the bridge has closed the connection.</summary>
    public static async Task<JsonElement?> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Fewer than four header bytes means the bridge closed the connection. The 15-second token
        // covers both reads and throws when it expires.
        if (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, timeout.Token) < 4) return null;
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
        await stream.ReadExactlyAsync(body, timeout.Token);
        return JsonDocument.Parse(MessagePackSerializer.ConvertToJson(body)).RootElement;
    }

    /// <summary>
    /// Stops the server first and disposes the WaveLink fixture last, after everything built on its
    /// client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        applications.Dispose();
        synchronizer.Dispose();
        icons.Dispose();
        await WaveLink.DisposeAsync();
    }
}
