// Plain stand-in for the Elgato Wave Link mixer, a host program that cannot be had here. It is a
// small WebSocket JSON-RPC server on 127.0.0.1 that keeps a mixer state (loaded from
// mixer-state.json), answers the methods the Wave Link Control client calls from that state,
// applies the set/add calls to it and sends the matching notifications. It mixes no audio: the
// level meters it sends are computed from the channel levels and mutes.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WaveLinkStandIn;

public sealed class WaveLinkStandInServer : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly JsonObject state;
    private readonly List<Peer> peers = [];
    private readonly List<Task> connections = [];
    private TcpListener? listener;
    private CancellationTokenSource? stopping;
    private Task background = Task.CompletedTask;
    private int focusIndex;

    public WaveLinkStandInServer(JsonObject state) => this.state = state;

    public static JsonObject LoadState(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    public int Port { get; private set; }

    /// <summary>The mixer state as it stands now, as JSON.</summary>
    public string StateJson { get { lock (gate) return state.ToJsonString(); } }

    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        stopping = new CancellationTokenSource();
        background = Task.WhenAll(AcceptAsync(listener, stopping.Token), TickAsync(stopping.Token));
    }

    public async Task StopAsync()
    {
        if (stopping is null) return;
        stopping.Cancel();
        listener!.Stop();
        Task[] open;
        lock (gate)
        {
            foreach (var peer in peers) peer.Socket.Abort();
            open = [.. connections];
        }
        try { await Task.WhenAll(open.Append(background)).ConfigureAwait(false); } catch { }
        stopping.Dispose();
        stopping = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task AcceptAsync(TcpListener server, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch (Exception) { return; }
            lock (gate)
            {
                connections.RemoveAll(task => task.IsCompleted);
                connections.Add(ServeAsync(client, token));
            }
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var headers = await ReadHeadersAsync(stream, token).ConfigureAwait(false);
                // Wave Link refuses a handshake that does not come from a Stream Deck origin.
                if (headers.GetValueOrDefault("origin") != "streamdeck://" || !headers.TryGetValue("sec-websocket-key", out var key))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token).ConfigureAwait(false);
                    return;
                }
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), token).ConfigureAwait(false);
                using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                var peer = new Peer(socket);
                lock (gate) peers.Add(peer);
                try { await ReceiveAsync(peer, token).ConfigureAwait(false); }
                finally { lock (gate) peers.Remove(peer); }
            }
            catch (Exception) { }
        }
    }

    private static async Task<Dictionary<string, string>> ReadHeadersAsync(NetworkStream stream, CancellationToken token)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        // Read a byte at a time so nothing after the blank line is taken from the WebSocket stream.
        while (bytes.Count < 16_384 && !(bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0) throw new EndOfStreamException();
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString([.. bytes]).Split("\r\n").Skip(1)
            .Select(line => line.Split(':', 2)).Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0].Trim().ToLowerInvariant())
            .ToDictionary(group => group.Key, group => group.First()[1].Trim());
    }

    private async Task ReceiveAsync(Peer peer, CancellationToken token)
    {
        var buffer = new byte[1 << 20];
        while (peer.Socket.State == WebSocketState.Open)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                if (count == buffer.Length) return;
                result = await peer.Socket.ReceiveAsync(buffer.AsMemory(count), token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                count += result.Count;
            }
            while (!result.EndOfMessage);
            await HandleAsync(peer, Encoding.UTF8.GetString(buffer, 0, count)).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(Peer peer, string text)
    {
        JsonNode? id = null;
        JsonObject response;
        var notifications = new List<(string Method, JsonObject Parameters)>();
        try
        {
            var request = JsonNode.Parse(text) as JsonObject ?? throw new RpcException(-32600, "Invalid request.");
            id = request["id"]?.DeepClone();
            var method = request["method"] is JsonValue name && name.TryGetValue<string>(out var value) ? value : throw new RpcException(-32600, "Invalid request.");
            var parameters = request["params"] as JsonObject ?? [];
            JsonNode? result;
            lock (gate) result = Execute(peer, method, parameters, notifications);
            response = new JsonObject { ["jsonrpc"] = "2.0", ["result"] = result, ["id"] = id };
        }
        catch (Exception exception) when (exception is RpcException or JsonException)
        {
            var error = exception as RpcException ?? new RpcException(-32700, "Parse error.");
            response = new JsonObject { ["jsonrpc"] = "2.0", ["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message }, ["id"] = id };
        }
        await peer.SendAsync(response).ConfigureAwait(false);
        Peer[] everyone;
        lock (gate) everyone = [.. peers];
        foreach (var (method, parameters) in notifications)
            foreach (var other in everyone)
                await other.SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters.DeepClone() }).ConfigureAwait(false);
    }

    private JsonNode? Execute(Peer peer, string method, JsonObject parameters, List<(string, JsonObject)> notifications)
    {
        switch (method)
        {
            case "getApplicationInfo": return state["applicationInfo"]?.DeepClone();
            case "getMixes": return new JsonObject { ["mixes"] = state["mixes"]!.DeepClone() };
            case "getChannels": return new JsonObject { ["channels"] = state["channels"]!.DeepClone() };
            case "getInputDevices": return new JsonObject { ["inputDevices"] = state["inputDevices"]!.DeepClone() };
            case "getOutputDevices": return new JsonObject { ["mainOutput"] = state["mainOutput"]?.DeepClone(), ["outputDevices"] = state["outputDevices"]!.DeepClone() };
            case "setChannel": SetChannel(parameters, notifications); break;
            case "setMix":
                Update("mixes", Text(parameters, "id"), mix =>
                {
                    var changed = Identity(mix, "id", "name");
                    SetLevelAndMute(mix, parameters, changed);
                    notifications.Add(("mixChanged", changed));
                });
                break;
            case "setInputDevice": SetDevice("inputDevices", "inputs", "inputDeviceChanged", Text(parameters, "id"), parameters, notifications); break;
            case "setOutputDevice":
                if (parameters["outputDevice"] is JsonObject output)
                    SetDevice("outputDevices", "outputs", "outputDeviceChanged", Text(output, "id"), output, notifications);
                else if (parameters["mainOutput"] is JsonObject main)
                {
                    state["mainOutput"] = new JsonObject { ["outputDeviceId"] = Text(main, "outputDeviceId"), ["outputId"] = main["outputId"]?.DeepClone() };
                    notifications.Add(("outputDevicesChanged", new JsonObject { ["mainOutput"] = state["mainOutput"]!.DeepClone(), ["outputDevices"] = state["outputDevices"]!.DeepClone() }));
                }
                else throw Invalid();
                break;
            case "addToChannel": return AddToChannel(Text(parameters, "appId"), Text(parameters, "channelId"), notifications);
            case "setSubscription": Subscribe(peer, parameters); break;
            default: throw new RpcException(-32601, "Method not found.");
        }
        // Wave Link answers a set call with the parameters it was given.
        return parameters.DeepClone();
    }

    private void SetChannel(JsonObject parameters, List<(string, JsonObject)> notifications) =>
        Update("channels", Text(parameters, "id"), channel =>
        {
            var changed = Identity(channel, "id", "name", "type");
            SetLevelAndMute(channel, parameters, changed);
            foreach (var entry in Items(parameters, "mixes"))
                SetLevelAndMute(Find(channel["mixes"], Text(entry, "id")), entry, []);
            SetEffects(channel, parameters, "effects", changed);
            // A channel notification always carries the full mixes list.
            changed["mixes"] = channel["mixes"]!.DeepClone();
            notifications.Add(("channelChanged", changed));
        });

    private void SetDevice(string list, string children, string notification, string id, JsonObject parameters, List<(string, JsonObject)> notifications) =>
        Update(list, id, device =>
        {
            var changedChildren = new JsonArray();
            foreach (var entry in Items(parameters, children))
            {
                var child = Find(device[children], Text(entry, "id"));
                var changed = Identity(child, "id", "name");
                SetLevelAndMute(child, entry, changed);
                if (entry["isGainLockOn"] is not null) Set(child, changed, "isGainLockOn", Bool(entry, "isGainLockOn"));
                if (entry["mixId"] is not null) Set(child, changed, "mixId", Text(entry, "mixId", allowEmpty: true));
                foreach (var range in new[] { "gain", "micPcMix" })
                {
                    if (entry[range] is null) continue;
                    // A bare number is rejected, as Wave Link does: the value must sit in an object.
                    var value = entry[range] is JsonObject given ? Number(given, "value") : throw Invalid();
                    var target = child[range] as JsonObject ?? throw Invalid();
                    target["value"] = Math.Clamp(value, target["min"]?.GetValue<double>() ?? 0, target["max"]?.GetValue<double>() ?? 1);
                    changed[range] = target.DeepClone();
                }
                SetEffects(child, entry, "effects", changed);
                SetEffects(child, entry, "dspEffects", changed);
                changedChildren.Add(changed);
            }
            var note = Identity(device, "id", "name", "isWaveDevice");
            note[children] = changedChildren;
            notifications.Add((notification, note));
        });

    private JsonObject AddToChannel(string appId, string channelId, List<(string, JsonObject)> notifications)
    {
        var channels = state["channels"]!.AsArray();
        var target = Find(channels, channelId);
        var name = state["focusApps"] is JsonArray known && known.OfType<JsonObject>().FirstOrDefault(app => app["id"]?.GetValue<string>() == appId) is { } app
            ? app["name"]!.GetValue<string>() : appId;
        // An application plays through one channel, so it leaves any other channel it was on.
        foreach (var channel in channels.OfType<JsonObject>())
        {
            var apps = channel["apps"] as JsonArray ?? [];
            channel["apps"] = apps;
            var had = apps.OfType<JsonObject>().FirstOrDefault(entry => entry["id"]?.GetValue<string>() == appId);
            if (channel == target && had is null) apps.Add(new JsonObject { ["id"] = appId, ["name"] = name });
            else if (channel != target && had is not null) apps.Remove(had);
            else continue;
            var changed = Identity(channel, "id", "name", "type");
            changed["apps"] = apps.DeepClone();
            changed["mixes"] = channel["mixes"]!.DeepClone();
            notifications.Add(("channelChanged", changed));
        }
        return (JsonObject)target.DeepClone();
    }

    private void Subscribe(Peer peer, JsonObject parameters)
    {
        if (parameters["focusedAppChanged"] is JsonObject focus)
            peer.Focus = Bool(focus, "isEnabled");
        else if (parameters["levelMeterChanged"] is JsonObject meter)
        {
            var type = Text(meter, "type");
            if (type is not ("input" or "output" or "channel" or "mix")) throw Invalid();
            var key = type + "/" + Text(meter, "id");
            if (Bool(meter, "isEnabled")) peer.Meters.Add(key); else peer.Meters.Remove(key);
        }
        else throw Invalid();
    }

    /// <summary>Every half second: level meters for each subscriber, and every five seconds the next focused app.</summary>
    private async Task TickAsync(CancellationToken token)
    {
        for (var tick = 1; !token.IsCancellationRequested; tick++)
        {
            try { await Task.Delay(500, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            var messages = new List<(Peer, JsonObject)>();
            lock (gate)
            {
                var focusApps = (state["focusApps"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
                JsonObject? focused = null;
                if (tick % 10 == 1 && focusApps.Length > 0)
                {
                    var app = focusApps[focusIndex++ % focusApps.Length];
                    var owner = state["channels"]!.AsArray().OfType<JsonObject>()
                        .FirstOrDefault(channel => (channel["apps"] as JsonArray ?? []).OfType<JsonObject>().Any(entry => entry["id"]?.GetValue<string>() == app["id"]?.GetValue<string>()));
                    focused = new JsonObject { ["id"] = app["id"]!.DeepClone(), ["name"] = app["name"]!.DeepClone(), ["channel"] = new JsonObject { ["id"] = owner?["id"]?.DeepClone() ?? "" } };
                }
                foreach (var peer in peers)
                {
                    if (peer.Focus && focused is not null) messages.Add((peer, Notification("focusedAppChanged", focused)));
                    var channels = new JsonArray();
                    foreach (var channel in state["channels"]!.AsArray().OfType<JsonObject>().Where(channel => peer.Meters.Contains("channel/" + channel["id"]!.GetValue<string>())))
                    {
                        // Louder with the level, silent when muted; the right side a little below the left.
                        var level = Bool(channel, "isMuted") ? 0 : Number(channel, "level") * 100;
                        channels.Add(new JsonObject { ["id"] = channel["id"]!.DeepClone(), ["levelLeftPercentage"] = Math.Round(level, 1), ["levelRightPercentage"] = Math.Round(level * 0.9, 1) });
                    }
                    if (channels.Count > 0) messages.Add((peer, Notification("levelMeterChanged", new JsonObject { ["channels"] = channels })));
                }
            }
            foreach (var (peer, message) in messages) await peer.SendAsync(message).ConfigureAwait(false);
        }
    }

    private static JsonObject Notification(string method, JsonObject parameters) =>
        new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters.DeepClone() };

    /// <summary>Applies a change to a copy of the item with that id and stores it only when the whole change succeeded.</summary>
    private void Update(string list, string id, Action<JsonObject> change)
    {
        var items = state[list]!.AsArray();
        var current = Find(items, id);
        var copy = (JsonObject)current.DeepClone();
        change(copy);
        items[items.IndexOf(current)] = copy;
    }

    private static void SetLevelAndMute(JsonObject target, JsonObject parameters, JsonObject changed)
    {
        if (parameters["level"] is not null) Set(target, changed, "level", Math.Clamp(Number(parameters, "level"), 0, 1));
        if (parameters["isMuted"] is not null) Set(target, changed, "isMuted", Bool(parameters, "isMuted"));
    }

    private static void Set(JsonObject target, JsonObject changed, string name, JsonNode? value)
    {
        target[name] = value;
        changed[name] = value?.DeepClone();
    }

    private static void SetEffects(JsonObject target, JsonObject parameters, string list, JsonObject changed)
    {
        if (parameters[list] is null) return;
        foreach (var entry in Items(parameters, list))
            Find(target[list], Text(entry, "id"))["isEnabled"] = Bool(entry, "isEnabled");
        changed[list] = target[list]!.DeepClone();
    }

    private static JsonObject Identity(JsonObject source, params string[] names)
    {
        var result = new JsonObject();
        foreach (var name in names) result[name] = source[name]?.DeepClone();
        return result;
    }

    private static JsonObject Find(JsonNode? list, string id) =>
        (list as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(item => item["id"] is JsonValue value && value.TryGetValue<string>(out var text) && text == id)
        ?? throw Invalid();

    private static IEnumerable<JsonObject> Items(JsonObject parameters, string name) =>
        parameters[name] switch { null => [], JsonArray array => array.Select(item => item as JsonObject ?? throw Invalid()).ToArray(), _ => throw Invalid() };

    private static string Text(JsonObject parameters, string name, bool allowEmpty = false) =>
        parameters[name] is JsonValue value && value.TryGetValue<string>(out var text) && (allowEmpty || text.Length > 0) ? text : throw Invalid();

    private static double Number(JsonObject parameters, string name) =>
        parameters[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : throw Invalid();

    private static bool Bool(JsonObject parameters, string name) =>
        parameters[name] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : throw Invalid();

    private static RpcException Invalid() => new(-32602, "Invalid method parameter(s).");

    private sealed class RpcException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim sending = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public bool Focus { get; set; }
        public HashSet<string> Meters { get; } = [];

        public async Task SendAsync(JsonObject message)
        {
            await sending.WaitAsync().ConfigureAwait(false);
            try { await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
            finally { sending.Release(); }
        }
    }
}
