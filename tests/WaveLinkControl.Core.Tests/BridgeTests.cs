/*
 * Drives the bridge end to end through BridgeFixture. Each test sends MessagePack frames over TCP,
 * reads replies as JSON, and checks both the reply and the state the StandInFixture server holds
 * afterwards. The tests cover one-shot replies, pushes to persistent controllers, command
 * acknowledgements, preset restore, application listing and assignment, the cached snapshot served
 * after Wave Link stops, error replies, frame limits and port fallback. WaitFor polls for
 * conditions the bridge reaches asynchronously.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.State;
using WaveLinkControl.Core.WaveLink;
using static WaveLinkControl.Core.Tests.StandInFixture;

namespace WaveLinkControl.Core.Tests;

public sealed class BridgeTests
{
    /// <summary>
    /// Ids used in the StandInFixture state: the Music and Game channels, the Stream Mix mix, one
    /// input device that doubles as its input id, and one output device that doubles as its output
    /// id.
    /// </summary>
    private const string Music = "PCM_OUT_00_V_02_SD2";
    private const string Game = "PCM_OUT_00_V_04_SD3";
    private const string StreamMix = "PCM_IN_01_V_04_SD3";
    private const string Device = "{0.0.1.00000000}.{4c1f6d7e-0000-0000-0000-000000000001}";
    private const string Output = "{0.0.0.00000000}.{8a2b9c3d-0000-0000-0000-000000000002}";

    /// <summary>
    /// Reads the StandInFixture server's state, not the bridge's snapshot, so assertions see what
    /// reached Wave Link. Single throws unless exactly one channel has the id.
    /// </summary>
    private static JsonElement StandInChannel(BridgeFixture fixture, string id) =>
        JsonDocument.Parse(fixture.WaveLink.Server.StateJson).RootElement.GetProperty("channels").EnumerateArray().Single(channel => channel.GetProperty("id").GetString() == id);

    [Fact]
    public async Task GetChannelsReturnsTheLiveMixWithHealthAndIdentity()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        var requestId = Guid.NewGuid();
        // $$ raw strings need doubled braces to interpolate, which leaves single braces as plain
        // JSON.
        var reply = await fixture.RequestAsync($$"""{"action":"getChannels","requestID":"{{requestId}}"}""");

        Assert.Equal(("channels", true, requestId), (reply.GetProperty("action").GetString(), reply.GetProperty("success").GetBoolean(), reply.GetProperty("requestID").GetGuid()));
        Assert.Equal(["Music", "Game", "Chat"], reply.GetProperty("channels").EnumerateArray().Select(channel => channel.GetProperty("name").GetString()));
        Assert.Equal("Stream Mix", reply.GetProperty("channels")[0].GetProperty("mixes")[1].GetProperty("name").GetString());
        Assert.Equal(1, reply.GetProperty("inputDevices").GetArrayLength());
        var health = reply.GetProperty("health");
        Assert.Equal(("connected", "live", 3), (health.GetProperty("waveLinkStatus").GetString(), health.GetProperty("snapshotSource").GetString(), health.GetProperty("liveChannelCount").GetInt32()));
        Assert.Equal(Environment.MachineName, reply.GetProperty("bridgeIdentity").GetProperty("displayName").GetString());
        Assert.Equal(2, reply.GetProperty("capabilities").GetProperty("protocolVersion").GetInt32());
        // A request without clientMode persistent is answered but not kept, so the count stays 0.
        Assert.Equal(0, fixture.Server.PersistentClientCount);
    }

    [Fact]
    public async Task APersistentClientIsPushedTheChangeAnotherControllerMade()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        // In persistent mode the connection stays open. Its first frame is the channels reply, and
        // the count updates asynchronously, hence WaitFor.
        await using var persistent = await fixture.SendAsync("""{"action":"getChannels","clientMode":"persistent"}""");
        Assert.Equal("channels", (await BridgeFixture.ReadFrameAsync(persistent))!.Value.GetProperty("action").GetString());
        await WaitFor(() => fixture.Server.PersistentClientCount == 1);

        var requestId = Guid.NewGuid();
        // The mute goes over a separate one-shot connection, so any channels frame on the
        // persistent connection is a push.
        var ack = await fixture.RequestAsync($$"""{"action":"setMute","channelID":"{{Music}}","mute":true,"requestID":"{{requestId}}"}""");
        Assert.Equal(("setMuteAck", true, requestId), (ack.GetProperty("action").GetString(), ack.GetProperty("success").GetBoolean(), ack.GetProperty("requestID").GetGuid()));
        // Checked right after the ack, so the change has reached the StandInFixture server by the
        // time setMuteAck is read.
        Assert.True(StandInChannel(fixture, Music).GetProperty("isMuted").GetBoolean());

        var sawMeters = false;
        // Pushes arrive mixed with level meters and possibly heartbeats. Read until a channels
        // frame shows Music at index 0 muted, noting any meters on the way.
        while (true)
        {
            var frame = (await BridgeFixture.ReadFrameAsync(persistent))!.Value;
            sawMeters |= frame.GetProperty("action").GetString() == "levelMeters";
            if (frame.GetProperty("action").GetString() == "channels" && frame.GetProperty("channels")[0].GetProperty("isMuted").GetBoolean()) break;
        }
        while (!sawMeters) sawMeters = (await BridgeFixture.ReadFrameAsync(persistent))!.Value.GetProperty("action").GetString() == "levelMeters";

        // Closing the stream must bring the persistent count back to 0.
        persistent.Close();
        await WaitFor(() => fixture.Server.PersistentClientCount == 0);
    }

    [Fact]
    public async Task MixAndDeviceCommandsReachWaveLink()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        // A channel-scope effect addresses a channel. A dsp-scope effect and the mic/PC mix
        // address a device and an input, here with the same id. Output level addresses a device
        // and an output.
        string[] requests =
        [
            $$"""{"action":"setMixLevel","channelID":"{{Game}}","mixID":"{{StreamMix}}","level":0.2,"fadeDuration":0.1,"fadeEasing":"linear"}""",
            $$"""{"action":"setEffect","effectScope":"channel","channelID":"{{Music}}","effectID":"eq","isEnabled":true}""",
            $$"""{"action":"setEffect","effectScope":"dsp","deviceID":"{{Device}}","inputID":"{{Device}}","effectID":"lowcut","isEnabled":true}""",
            $$"""{"action":"setInputMicPCMix","deviceID":"{{Device}}","inputID":"{{Device}}","value":0.75,"isPreview":true}""",
            $$"""{"action":"setOutputLevel","deviceID":"{{Output}}","outputID":"{{Output}}","level":0.4}""",
        ];
        var acks = new List<string>();
        foreach (var request in requests)
        {
            var reply = await fixture.RequestAsync(request);
            // The raw reply is the failure message, so a refused command shows its error.
            Assert.True(reply.GetProperty("success").GetBoolean(), reply.GetRawText());
            acks.Add(reply.GetProperty("action").GetString()!);
        }

        // Both effect scopes share setEffectAck. Mic/PC mix answers as an input-device ack and
        // output level as an output-device ack.
        Assert.Equal(["setMixAck", "setEffectAck", "setEffectAck", "setInputDeviceAck", "setOutputDeviceAck"], acks);
        var state = JsonDocument.Parse(fixture.WaveLink.Server.StateJson).RootElement;
        // mixes[1] is Stream Mix. The 0.1-second linear fade's level is compared to three decimal
        // places after all five requests have returned.
        Assert.Equal(0.2, StandInChannel(fixture, Game).GetProperty("mixes")[1].GetProperty("level").GetDouble(), 3);
        Assert.True(StandInChannel(fixture, Music).GetProperty("effects")[0].GetProperty("isEnabled").GetBoolean());
        var input = state.GetProperty("inputDevices")[0].GetProperty("inputs")[0];
        // isPreview was true, yet the StandInFixture state holds 0.75 for micPcMix.
        Assert.Equal((true, 0.75), (input.GetProperty("dspEffects")[0].GetProperty("isEnabled").GetBoolean(), input.GetProperty("micPcMix").GetProperty("value").GetDouble()));
        Assert.Equal(0.4, state.GetProperty("outputDevices")[0].GetProperty("outputs")[0].GetProperty("level").GetDouble());
    }

    [Fact]
    public async Task APresetIsRestoredAndItsSummaryReported()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        // The preset names Music plus a channel called gone that the live mix lacks. Music carries
        // only Stream Mix and no effects.
        var reply = await fixture.RequestAsync($$"""
            {"action":"applyAudioPreset","audioPresetFadeDuration":0.1,"audioPreset":{"id":"{{Guid.NewGuid()}}","name":"Quiet","createdAt":0,"updatedAt":0,"schemaVersion":1,
             "channels":[{"id":"{{Music}}","name":"Music","level":0.3,"isMuted":false,"mixes":[{"id":"{{StreamMix}}","name":"Stream Mix","level":0.5,"isMuted":true}],"effects":[]},
                         {"id":"gone","name":"Gone","level":1,"isMuted":false,"mixes":[],"effects":[]} ]} }
            """);

        Assert.Equal(("applyAudioPresetAck", true), (reply.GetProperty("action").GetString(), reply.GetProperty("success").GetBoolean()));
        var summary = reply.GetProperty("restoreSummary");
        // The two applied changes are Music's level and Stream Mix mute, both checked below. gone
        // adds two skips, its level and mute. The other two skips are values the expected counts
        // treat as already matching.
        Assert.Equal((2, 4, 0), (summary.GetProperty("applied").GetInt32(), summary.GetProperty("skipped").GetInt32(), summary.GetProperty("failed").GetInt32()));
        var music = StandInChannel(fixture, Music);
        Assert.Equal((0.3, true), (music.GetProperty("level").GetDouble(), music.GetProperty("mixes")[1].GetProperty("isMuted").GetBoolean()));
    }

    [Fact]
    public async Task ApplicationsAreListedAndOnlyCurrentOnesAssigned()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        // The stand-in reports a focused application shortly after the subscription.
        JsonElement list = default;
        // WaitFor takes a synchronous predicate, so the request is blocked on; list keeps the last
        // reply for the checks below.
        await WaitFor(() =>
        {
            list = fixture.RequestAsync("""{"action":"getOpenApplications"}""").GetAwaiter().GetResult();
            return list.GetProperty("openApplications").EnumerateArray().Any(app => app.GetProperty("id").GetString() == "Firefox");
        });
        Assert.Equal(("openApplications", true), (list.GetProperty("action").GetString(), list.GetProperty("success").GetBoolean()));
        // The reply lists exactly these three names, in this order.
        Assert.Equal(["Discord", "Firefox", "Spotify"], list.GetProperty("openApplications").EnumerateArray().Select(app => app.GetProperty("name").GetString()));

        var added = await fixture.RequestAsync($$"""{"action":"addChannelApp","channelID":"{{Game}}","appID":"Firefox","appName":"Firefox"}""");
        Assert.Equal(("addChannelAppAck", true), (added.GetProperty("action").GetString(), added.GetProperty("success").GetBoolean()));
        Assert.Contains(StandInChannel(fixture, Game).GetProperty("apps").EnumerateArray(), app => app.GetProperty("id").GetString() == "Firefox");
        // An id that is not among the listed applications is refused; this request also leaves out
        // appName.
        var refused = await fixture.RequestAsync($$"""{"action":"addChannelApp","channelID":"{{Game}}","appID":"Unknown"}""");
        Assert.False(refused.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task WhileWaveLinkIsAwayTheCachedSnapshotIsServed()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        // Waits until the client snapshot holds 0.33, so the snapshot kept after the stop carries
        // the new level.
        await fixture.RequestAsync($$"""{"action":"setLevel","channelID":"{{Game}}","level":0.33}""");
        await WaitFor(() => fixture.WaveLink.Client.Snapshot.Channels[1].Level == 0.33);
        // Stopping the StandInFixture server takes the client out of Connected; WaitFor holds off
        // until then.
        await fixture.WaveLink.Server.StopAsync();
        await WaitFor(() => fixture.WaveLink.Client.ConnectionState != WaveLinkConnectionState.Connected);

        var reply = await fixture.RequestAsync("""{"action":"getChannels"}""");
        Assert.Equal(0.33, reply.GetProperty("channels")[1].GetProperty("level").GetDouble());
        var health = reply.GetProperty("health");
        // The reply comes from the cached snapshot: three channels, with the 0.33 set earlier.
        Assert.Equal(("cached", 3), (health.GetProperty("snapshotSource").GetString(), health.GetProperty("cachedChannelCount").GetInt32()));
        Assert.NotEqual("connected", health.GetProperty("waveLinkStatus").GetString());

        // A command sent while disconnected is still answered with its own ack action, but success
        // is false.
        var failed = await fixture.RequestAsync($$"""{"action":"setMute","channelID":"{{Game}}","mute":true}""");
        Assert.Equal(("setMuteAck", false), (failed.GetProperty("action").GetString(), failed.GetProperty("success").GetBoolean()));
    }

    [Fact]
    public async Task BadRequestsAreAnsweredAndOversizedFramesClosed()
    {
        await using var fixture = await BridgeFixture.StartedAsync();
        var requestId = Guid.NewGuid();
        // Four bad bodies: raw bytes that aren't a valid request, a map without an action, setMute
        // without channelID, and an unknown action. Each gets an error reply with a non-blank
        // message.
        foreach (var bad in new[] { [0x81, 0xc1], BridgeFixture.Pack("""{"channelID":"x"}"""), BridgeFixture.Pack($$"""{"action":"setMute","requestID":"{{requestId}}"}"""), BridgeFixture.Pack("""{"action":"reboot"}""") })
        {
            var reply = await fixture.RequestAsync(bad);
            Assert.Equal(("error", false), (reply.GetProperty("action").GetString(), reply.GetProperty("success").GetBoolean()));
            Assert.False(string.IsNullOrWhiteSpace(reply.GetProperty("error").GetString()));
        }
        // Even an error reply echoes the requestID of its request.
        var missing = await fixture.RequestAsync($$"""{"action":"setMute","requestID":"{{requestId}}"}""");
        Assert.Equal(requestId, missing.GetProperty("requestID").GetGuid());

        // A normal-sized frame gets a reply. A header announcing 1 MiB, above the fixture's 64 KiB
        // limit, closes the connection with no reply.
        await using var oversized = await fixture.SendAsync("{}");
        await BridgeFixture.ReadFrameAsync(oversized);
        var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", fixture.Server.Port);
        await BridgeFixture.WriteFrameAsync(client.GetStream(), BridgeFixture.Pack("{}"), length: 1 << 20);
        Assert.Null(await BridgeFixture.ReadFrameAsync(client.GetStream()));
    }

    [Fact]
    public async Task ATakenPreferredPortFallsBackOnlyWhenAllowed()
    {
        // Port 0 lets the OS pick a free port, and the listener holds it, so both servers find it
        // taken.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        var state = new WaveLinkStateStore(Directory.CreateTempSubdirectory().FullName);
        // The router is null because these servers are never sent a request; only binding is
        // tested.
        await using var fallback = new BridgeServer(null!, state, new(Port: port, FallbackToDynamicPort: true), NullBridgeLogger.Instance);
        await fallback.StartAsync(CancellationToken.None);
        Assert.True(fallback.IsRunning);
        Assert.NotEqual(port, fallback.Port);

        // Without FallbackToDynamicPort, the taken port makes StartAsync throw SocketException.
        await using var strict = new BridgeServer(null!, state, new(Port: port), NullBridgeLogger.Instance);
        await Assert.ThrowsAsync<SocketException>(() => strict.StartAsync(CancellationToken.None));
        taken.Stop();
    }
}
