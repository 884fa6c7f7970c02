/*
 * Checks the wire model. It covers how a protocol Channel becomes a ChannelSnapshot, with levels
 * scaled and app icons filled in. It also checks how bridge requests and responses serialize under
 * WireJson.Options, where dates are seconds from the Swift reference date.
 */
using System.Text.Json;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Tests;

public sealed class WireModelTests
{
    /// <summary>
    /// A stub icon provider that returns "provided:" plus the app id, so the tests can tell which
    /// icons it supplied.
    /// </summary>
    private sealed class FixedIcons : IApplicationIconProvider
    {
        public string? GetIconData(string? applicationId, string? applicationName) => "provided:" + applicationId;
    }

    [Fact]
    public void ChannelSnapshotNormalisesLevelsAndFallsBackToTheIconProvider()
    {
        var channel = new Channel
        {
            Id = "c1", Name = "Game", Level = 75, Image = new ChannelImage { ImgData = "png" },
            Apps = [new ChannelApp { Id = "a", Name = "A", IconData = "own" }, new ChannelApp { Id = "b", Name = "B", IconData = " " }],
            Effects = [new Effect { Id = "e", Name = "EQ", IsEnabled = true }],
            Mixes = [new Mix { Id = "m", Name = "Stream", Level = 0.5, Image = new MixImage { Name = "number1" } }],
        };

        // The channel level 75 comes out as 0.75, while the mix level 0.5 stays 0.5. App "a" keeps
        // its own icon. App "b" has only whitespace, so the provider's icon is used.
        var snapshot = ChannelSnapshot.FromChannel(channel, new FixedIcons());

        Assert.Equal((0.75, "png"), (snapshot.Level, snapshot.ImageData));
        Assert.Equal(["own", "provided:b"], snapshot.Apps.Select(app => app.IconData));
        // An effect snapshot records that it belongs to a channel and carries that channel's id,
        // c1.
        Assert.Equal(new ChannelEffectSnapshot("e", "EQ", true, "channel", "c1"), snapshot.Effects.Single());
        Assert.Equal(new ChannelMixSnapshot("m", "Stream", 0.5, false, "number1"), snapshot.Mixes.Single());
        // With no provider, the whitespace-only icon becomes null.
        Assert.Null(ChannelSnapshot.FromChannel(channel).Apps[1].IconData);
    }

    [Fact]
    public void WireJsonUsesCamelCaseActionsAndSwiftReferenceDates()
    {
        var json = JsonSerializer.Serialize(new BridgeResponse
        {
            Action = BridgeAction.SetInputDeviceAck,
            Success = true,
            Health = new BridgeHealthSnapshot(true, BridgeWaveLinkStatus.Connected, BridgeSnapshotSource.Cached, 1, 2, 3,
                new DateTimeOffset(2001, 1, 2, 1, 0, 0, TimeSpan.FromHours(1)), null, null),
        }, WireJson.Options);

        Assert.Contains("\"action\":\"setInputDeviceAck\"", json);
        Assert.Contains("\"snapshotSource\":\"cached\"", json);
        Assert.Contains("\"lastBridgeUpdateAt\":86400", json);
        Assert.DoesNotContain("lastWaveLinkRetryAt", json);

        var request = JsonSerializer.Deserialize<BridgeRequest>(
            """{"action":"SETMUTE","channelID":"c","mute":true,"clientMode":"persistent"}""", WireJson.Options)!;
        Assert.Equal((BridgeAction.SetMute, "c", true, BridgeClientMode.Persistent), (request.Action, request.ChannelID, request.Mute, request.ClientMode));
        // An action name that is not known becomes Unknown rather than throwing.
        Assert.Equal(BridgeAction.Unknown, JsonSerializer.Deserialize<BridgeRequest>("""{"action":"reboot"}""", WireJson.Options)!.Action);
        // A bare number is read as seconds after the reference date, here 1.5 s. A date string is
        // rejected with JsonException.
        Assert.Equal(SwiftReferenceDateTimeOffsetConverter.ReferenceDate.AddSeconds(1.5),
            JsonSerializer.Deserialize<DateTimeOffset>("1.5", WireJson.Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DateTimeOffset>("\"2001-01-01\"", WireJson.Options));
    }
}
