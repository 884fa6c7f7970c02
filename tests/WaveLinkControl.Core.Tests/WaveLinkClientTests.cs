using System.Text.Json;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.WaveLink;
using static WaveLinkControl.Core.Tests.StandInFixture;

namespace WaveLinkControl.Core.Tests;

public sealed class WaveLinkClientTests
{
    private const string Music = "PCM_OUT_00_V_02_SD2";

    [Fact]
    public async Task ConnectsAndLoadsTheWholeMixerIncludingMeters()
    {
        await using var fixture = await ConnectedAsync();
        var snapshot = fixture.Client.Snapshot;

        Assert.Equal(["Music", "Game", "Chat"], snapshot.Channels.Select(channel => channel.Name));
        Assert.Equal(["Personal Mix", "Stream Mix"], snapshot.Channels[0].Mixes.Select(mix => mix.Name));
        Assert.Equal("number3", snapshot.Channels[0].Mixes[1].Image?.Name);
        Assert.Equal(2, snapshot.Mixes.Count);
        Assert.Equal(("clipguard", 0.5), (snapshot.InputDevices.Single().Inputs.Single().Effects.Single().Id, snapshot.InputDevices[0].Inputs[0].MicPcMix!.Value));
        Assert.Equal(0.8, snapshot.OutputDevices.Single().Outputs.Single().Level);
        Assert.Equal("3.0.0.1891", snapshot.ApplicationVersion);
        Assert.NotNull(snapshot.LastLiveSnapshotAt);

        // Meters arrive after the snapshot has loaded, so the test waits until all three channels
        // have one.
        await WaitFor(() => fixture.Client.Snapshot.ChannelMeters.Count == 3);
        var meters = fixture.Client.Snapshot.ChannelMeters.ToDictionary(meter => meter.Id);
        Assert.Equal(70, meters[Music].LevelLeftPercentage);
        Assert.Equal(0, meters["PCM_OUT_00_V_06_SD4"].PeakLevel);
    }

    [Fact]
    public async Task ChangesReachWaveLinkAndComeBackAsNotifications()
    {
        await using var fixture = await ConnectedAsync();
        var notifications = new List<string>();
        fixture.Client.NotificationReceived += (_, arguments) => { lock (notifications) notifications.Add(arguments.Method); };

        // The update names only IsMuted and one mix level. The reply echoes the channel, and the
        // change reaches the snapshot only later, hence the wait.
        var echo = await fixture.Client.SetChannelAsync(new SetChannelParameters(Music, IsMuted: true, Mixes: [new SetChannelMix("PCM_IN_01_V_04_SD3", Level: 0.25)]));
        Assert.Equal((Music, true), (echo.Id, echo.IsMuted));
        await WaitFor(() => fixture.Client.Snapshot.Channels[0].IsMuted);
        var music = fixture.Client.Snapshot.Channels[0];
        // The channel level (0.7) and the mix name stay as they were. Only the named mix,
        // Mixes[1], takes the new level 0.25.
        Assert.Equal((0.7, 0.25, "Stream Mix"), (music.Level, music.Mixes[1].Level, music.Mixes[1].Name));

        await fixture.Client.SetInputDeviceAsync(new SetInputDeviceParameters(fixture.Client.Snapshot.InputDevices[0].Id,
            [new SetInputDeviceInput(fixture.Client.Snapshot.InputDevices[0].Inputs[0].Id, Gain: new SetInputDeviceGain(0.9), DspEffects: [new SetInputDeviceEffect("lowcut", true)])]));
        await WaitFor(() => fixture.Client.Snapshot.InputDevices[0].Inputs[0].Gain!.Value == 0.9);
        var input = fixture.Client.Snapshot.InputDevices[0].Inputs[0];
        // Fields left out of the input update, such as IsMuted and Name, keep their earlier
        // values. The lowcut effect is enabled.
        Assert.Equal((true, false, "Microphone"), (input.DspEffects[0].IsEnabled, input.IsMuted, input.Name));

        // PCM_OUT_00_V_04_SD3 is Channels[1], so the app is expected to appear there.
        await fixture.Client.AddToChannelAsync("Firefox", "PCM_OUT_00_V_04_SD3");
        await WaitFor(() => fixture.Client.Snapshot.Channels[1].Apps.Any(app => app.Name == "Firefox"));
        lock (notifications) Assert.Contains("inputDeviceChanged", notifications);

        // The change is also checked on the server's own state, not only in the client's snapshot.
        using var state = JsonDocument.Parse(fixture.Server.StateJson);
        Assert.True(state.RootElement.GetProperty("channels")[0].GetProperty("isMuted").GetBoolean());
    }

    [Fact]
    public async Task ErrorRepliesThrowWaveLinkRpcException()
    {
        await using var fixture = await ConnectedAsync();
        // An unknown device id yields JSON-RPC error code -32602. The connection must stay
        // Connected, because an error reply is not a transport failure.
        var error = await Assert.ThrowsAsync<WaveLinkRpcException>(() =>
            fixture.Client.SetInputDeviceAsync(new SetInputDeviceParameters("missing", [new SetInputDeviceInput("missing", IsMuted: true)])));
        Assert.Equal(-32602, error.Error.Code);
        Assert.Equal(WaveLinkConnectionState.Connected, fixture.Client.ConnectionState);
    }

    [Fact]
    public async Task ALostConnectionIsRetriedUntilWaveLinkIsBack()
    {
        await using var fixture = await ConnectedAsync();
        var outcomes = new List<string>();
        fixture.Client.Diagnostic += (_, arguments) => { lock (outcomes) outcomes.Add(arguments.Category + ":" + arguments.Outcome); };

        // Stopping the server moves the client to Connecting and records a retry time. Requests
        // fail while no connection exists.
        await fixture.Server.StopAsync();
        await WaitFor(() => fixture.Client.ConnectionState == WaveLinkConnectionState.Connecting);
        Assert.NotNull(fixture.Client.Snapshot.LastRetryAt);
        await Assert.ThrowsAnyAsync<Exception>(() => fixture.Client.GetChannelsAsync());

        // Restart starts a new server on a new port. The client finds it through the port lambda
        // and reloads its channels.
        fixture.Restart();
        await WaitFor(() => fixture.Client.ConnectionState == WaveLinkConnectionState.Connected);
        lock (outcomes)
        {
            Assert.Contains("waveLink.websocket:reconnectScheduled", outcomes);
            Assert.Contains("waveLink.websocket:connected", outcomes);
            Assert.Contains("waveLink.channels:snapshot", outcomes);
        }

        await fixture.Client.StopAsync();
        Assert.Equal(WaveLinkConnectionState.Disconnected, fixture.Client.ConnectionState);
    }

    [Fact]
    public async Task CaptureWritesASanitizedRecordOfTheTraffic()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "capture.jsonl");
        // This fixture was never started, so a capture request is rejected with Failed and
        // "notConnected" rather than throwing.
        await using var idle = new StandInFixture();
        var rejected = await idle.Client.StartProtocolCaptureAsync(path);
        Assert.Equal((ProtocolCapturePhase.Failed, "notConnected"), (rejected.Phase, rejected.CompletionReason));

        await using var fixture = await ConnectedAsync();
        var phases = new List<ProtocolCapturePhase>();
        fixture.Client.ProtocolCaptureStatusChanged += (_, arguments) => phases.Add(arguments.Status.Phase);
        var started = await fixture.Client.StartProtocolCaptureAsync(path);
        Assert.Equal(ProtocolCapturePhase.Capturing, started.Phase);
        await fixture.Client.StopProtocolCaptureAsync();

        var status = fixture.Client.ProtocolCaptureStatus;
        Assert.Equal((ProtocolCapturePhase.Completed, "stopped", path), (status.Phase, status.CompletionReason, status.ArtifactPath));
        // Exactly two status events fire, one for Capturing and one for Completed.
        Assert.Equal([ProtocolCapturePhase.Capturing, ProtocolCapturePhase.Completed], phases);
        // The capture is JSON Lines. The first line is a schema header, the last is a summary, and
        // each line in between is one frame with its method.
        var lines = File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal("wavelink-sanitized-protocol/v1", lines[0].GetProperty("schema").GetString());
        Assert.True(lines[^1].GetProperty("summary").GetBoolean());
        var methods = lines[1..^1].Select(line => line.GetProperty("method").GetString()).ToArray();
        Assert.Contains("getApplicationInfo", methods);
        Assert.Contains("getOutputDevices", methods);
        Assert.True(status.FrameCount >= 10);
        // The capture must not contain the text "Spotify", even though the frames were recorded.
        Assert.DoesNotContain("Spotify", File.ReadAllText(path));
    }
}
