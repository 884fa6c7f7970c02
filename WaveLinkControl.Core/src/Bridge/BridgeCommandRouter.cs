/*
 * Turns one raw bridge request into a serialized reply. HandleAsync reads the request and picks a
 * handler by action. Channel and mix changes can become one-channel fades run by the preset
 * executor. Other device changes go straight to the Wave Link command interface. The same Channels
 * and Health builders also produce the pushed snapshot and heartbeat payloads. Whatever the
 * outcome, a reply is produced unless the caller's own token cancels the work.
 */
using System.Text.Json;
using WaveLinkControl.Core.Presets;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.State;
using BridgeSnapshotSource = WaveLinkControl.Core.Protocol.BridgeSnapshotSource;

namespace WaveLinkControl.Core.Bridge;

/// <summary>
/// Turns bridge requests into Wave Link commands and replies in WireJson form. Every reply echoes
/// the request id; a request that cannot be read gets an error reply, never a dropped connection.
/// </summary>
public sealed class BridgeCommandRouter : IBridgeCommandRouter
{
    /// <summary>
    /// Upper bound on how long a GetOpenApplications reply waits for icons still loading.
    /// </summary>
    private static readonly TimeSpan IconWait = TimeSpan.FromSeconds(2);
    private readonly IWaveLinkCommands commands;
    private readonly PresetExecutor presets;
    private readonly WaveLinkStateStore state;
    /// <summary>
    /// These delegates are called on every request, so replies and heartbeats show the current
    /// advertising, client-count and connection values rather than ones fixed at construction.
    /// </summary>
    private readonly Func<bool> isAdvertising;
    private readonly Func<int> persistentClientCount;
    private readonly Func<bool> isWaveLinkConnected;
    private readonly IBridgeLogger logger;
    private readonly IApplicationDiscovery applications;
    private readonly IApplicationIconProvider icons;

    public BridgeCommandRouter(
        IWaveLinkCommands commands,
        PresetExecutor presets,
        WaveLinkStateStore state,
        Func<bool> isAdvertising,
        Func<int> persistentClientCount,
        Func<bool> isWaveLinkConnected,
        IBridgeLogger logger,
        IApplicationDiscovery applications,
        IApplicationIconProvider icons)
    {
        this.commands = commands;
        this.presets = presets;
        this.state = state;
        this.isAdvertising = isAdvertising;
        this.persistentClientCount = persistentClientCount;
        this.isWaveLinkConnected = isWaveLinkConnected;
        this.logger = logger;
        this.applications = applications;
        this.icons = icons;
    }

    /// <summary>
    /// A null request or a JSON exception from Deserialize both end in the same error reply. A body
    /// that is not a JSON object is never deserialized and takes that path too.
    /// </summary>
    public async Task<BridgeRouterResult> HandleAsync(BridgeRequestContext context, CancellationToken cancellationToken)
    {
        BridgeRequest? request = null;
        // A body the server could not parse arrives as a default (Undefined) element and is
        // rejected here without deserializing.
        try { request = context.Request.ValueKind == JsonValueKind.Object ? context.Request.Deserialize<BridgeRequest>(WireJson.Options) : null; }
        catch (JsonException) { }
        // RequestId salvages the id straight from the raw JSON, so even an unreadable request gets
        // its id echoed when it carried a well-formed one.
        if (request is null)
            return Reply(Failure(BridgeAction.Error, "The request is not a valid bridge request.", RequestId(context.Request)));

        // The ack action is worked out before the try, so the catch-all below can label a failure
        // with the action the client expects.
        var ack = AckFor(request.Action);
        try
        {
            // Only GetChannels with Persistent client mode asks the server to keep the connection.
            // GetChannels and GetOpenApplications have no ack and are matched first. Any other
            // action whose ack is Error falls to "not supported". The actions left for
            // CommandAsync are the channel, mix, effect, input and output setters.
            return request.Action switch
            {
                BridgeAction.GetChannels => new(Serialize(Channels(request.RequestID)), MarkPersistent: request.ClientMode == BridgeClientMode.Persistent),
                BridgeAction.GetOpenApplications => Reply(await OpenApplicationsAsync(request, cancellationToken).ConfigureAwait(false)),
                BridgeAction.ApplyAudioPreset => Reply(await ApplyPresetAsync(request, cancellationToken).ConfigureAwait(false)),
                BridgeAction.AddChannelApp => Reply(await AddApplicationAsync(request, cancellationToken).ConfigureAwait(false)),
                BridgeAction.LaunchWaveLink => Reply(Ack(ack, await commands.LaunchWaveLinkAsync(cancellationToken).ConfigureAwait(false), request)),
                _ when ack != BridgeAction.Error => Reply(Ack(ack, await CommandAsync(request, cancellationToken).ConfigureAwait(false), request)),
                _ => Reply(Failure(BridgeAction.Error, "The action is not supported.", request.RequestID)),
            };
        }
        catch (InvalidRequestException exception)
        {
            // A missing field or unknown target is the client's mistake, so it is answered with
            // the Error action and the exception text, and nothing is logged.
            return Reply(Failure(BridgeAction.Error, exception.Message, request.RequestID));
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Cancellation caused by the caller's token passes through this filter and propagates.
            // Any other exception is logged under a camel-cased action name and answered with the
            // ack action.
            logger.Error(request.Action == BridgeAction.ApplyAudioPreset ? "bridge.preset" : "bridge.command", exception,
                new Dictionary<string, string> { ["action"] = JsonNamingPolicy.CamelCase.ConvertName(request.Action.ToString()) });
            // For GetChannels the ack is Error, so a failed snapshot reply carries the Error
            // action.
            return Reply(Failure(ack, "The command could not be completed.", request.RequestID));
        }
    }

    /// <summary>
    /// Pushed snapshots have no request behind them, so no request id is set.
    /// </summary>
    public string CreateSnapshotPayload() => Serialize(Channels(null));

    /// <summary>
    /// Meters are read only while Wave Link is connected. Otherwise the heartbeat carries an empty
    /// meter list with the health snapshot.
    /// </summary>
    public string CreateHeartbeatPayload() => Serialize(new BridgeResponse
    {
        Action = BridgeAction.LevelMeters,
        ChannelMeters = isWaveLinkConnected() ? commands.GetSnapshot().Meters : [],
        Health = Health(),
        Success = true,
    });

    /// <summary>Live channels while Wave Link is connected, else the cached snapshot (empty lists when there is none).</summary>
    private BridgeResponse Channels(Guid? requestId)
    {
        BridgeResponse response;
        // Connection state is read once here. The live and cached branches both finish through the
        // same with-expression below.
        if (isWaveLinkConnected())
        {
            var snapshot = commands.GetSnapshot();
            response = new BridgeResponse
            {
                Action = BridgeAction.Channels,
                Channels = [.. snapshot.Channels.Select(channel => ChannelSnapshot.FromChannel(channel, icons))],
                InputDevices = snapshot.InputDevices,
                OutputDevices = snapshot.OutputDevices,
                ChannelMeters = snapshot.Meters,
                Success = true,
            };
        }
        else
        {
            // A stored snapshot keeps its channels and devices, but its action, health, identity
            // and request id are replaced below. When nothing is stored, empty lists are sent with
            // Success true.
            response = state.GetPreferredSnapshot()?.Deserialize<BridgeResponse>(WireJson.Options)
                ?? new BridgeResponse { Action = BridgeAction.Channels, Channels = [], InputDevices = [], OutputDevices = [], ChannelMeters = [], Success = true };
        }
        // Action is set again because a cached payload may carry another action. Any operating
        // system that is neither Windows nor macOS is reported as "linux".
        return response with
        {
            Action = BridgeAction.Channels,
            Capabilities = new BridgeCapabilities(),
            BridgeIdentity = new BridgeIdentitySnapshot(Environment.MachineName, OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux"),
            Health = Health(),
            RequestID = requestId,
        };
    }

    private BridgeHealthSnapshot Health()
    {
        var runtime = state.GetRuntimeState();
        // Statuses the bridge has no name for become Disconnected, and unknown snapshot sources
        // become None.
        return new BridgeHealthSnapshot(
            isAdvertising(),
            runtime.WaveLinkStatus switch
            {
                WaveLinkConnectionStatus.Connected => BridgeWaveLinkStatus.Connected,
                WaveLinkConnectionStatus.Connecting => BridgeWaveLinkStatus.Connecting,
                _ => BridgeWaveLinkStatus.Disconnected,
            },
            runtime.SnapshotSource switch
            {
                State.BridgeSnapshotSource.Live => BridgeSnapshotSource.Live,
                State.BridgeSnapshotSource.Cached => BridgeSnapshotSource.Cached,
                _ => BridgeSnapshotSource.None,
            },
            runtime.LiveChannelCount,
            runtime.CachedChannelCount,
            persistentClientCount(),
            runtime.UpdatedAt,
            runtime.LastLiveWaveLinkSnapshotAt,
            runtime.LastWaveLinkRetryAt);
    }

    /// <summary>
    /// A direct change first stops a preset fade on the same target; with FadeDuration the change
    /// itself fades as a one-channel preset.
    /// </summary>
    private async Task<bool> CommandAsync(BridgeRequest request, CancellationToken token)
    {
        // Only the setter actions reach this method. The default branch therefore serves
        // SetOutputLevel.
        switch (request.Action)
        {
            // mute and level are declared here and reused by the mix case below. Exactly one of
            // them is non-null, matching the action.
            case BridgeAction.SetMute or BridgeAction.SetLevel:
                var channelId = Required(request.ChannelID, "channelID");
                var mute = request.Action == BridgeAction.SetMute ? Required(request.Mute, "mute") : (bool?)null;
                var level = request.Action == BridgeAction.SetLevel ? Required(request.Level, "level") : (double?)null;
                // Any running fade on this channel is superseded before the new value is applied,
                // so an older fade cannot overwrite it. This happens on both the fade path and the
                // direct path.
                presets.SupersedeFade($"channel:{channelId}");
                // A null, zero or negative FadeDuration means an immediate change.
                if (request.FadeDuration is > 0)
                {
                    var channel = Channel(channelId);
                    // The untouched property keeps its current snapshot value. For example,
                    // SetLevel 0.5 on a muted channel fades the level to 0.5 and keeps it muted.
                    return await FadeAsync(new AudioPresetChannel(channelId, channel.Name, level ?? channel.Level, mute ?? channel.IsMuted, [], []), request, token).ConfigureAwait(false);
                }
                return await commands.SetChannelAsync(channelId, level, mute, token).ConfigureAwait(false);
            case BridgeAction.SetMixMute or BridgeAction.SetMixLevel:
                channelId = Required(request.ChannelID, "channelID");
                var mixId = Required(request.MixID, "mixID");
                mute = request.Action == BridgeAction.SetMixMute ? Required(request.Mute, "mute") : null;
                level = request.Action == BridgeAction.SetMixLevel ? Required(request.Level, "level") : null;
                // The key is per channel and mix, so fading mix "b" on channel "a" (key "mix:a/b")
                // leaves other mixes' fades running.
                presets.SupersedeFade($"mix:{channelId}/{mixId}");
                if (request.FadeDuration is > 0)
                {
                    var channel = Channel(channelId);
                    // The mix is looked up on the current channel snapshot. An unknown mix becomes
                    // an error reply, not a command.
                    var mix = channel.Mixes.FirstOrDefault(candidate => candidate.Id == mixId) ?? throw new InvalidRequestException("The mix is not on this channel.");
                    // The channel's own level and mute are passed through as they are now, so the
                    // fade moves only the one listed mix.
                    return await FadeAsync(new AudioPresetChannel(channelId, channel.Name, channel.Level, channel.IsMuted,
                        [new AudioPresetMix(mixId, mix.Name, level ?? mix.Level, mute ?? mix.IsMuted)], []), request, token).ConfigureAwait(false);
                }
                return await commands.SetMixAsync(channelId, mixId, level, mute, token).ConfigureAwait(false);
            case BridgeAction.SetEffect:
                var effectId = Required(request.EffectID, "effectID");
                var enabled = Required(request.IsEnabled, "isEnabled");
                // A missing scope means channel. Each scope asks only for the ids it uses, and
                // those are checked after effectID and isEnabled.
                return (request.EffectScope ?? "channel") switch
                {
                    "channel" => await commands.SetChannelEffectAsync(Required(request.ChannelID, "channelID"), effectId, enabled, token).ConfigureAwait(false),
                    "input" => await commands.SetEffectAsync(Required(request.DeviceID, "deviceID"), Required(request.InputID, "inputID"), effectId, enabled, token).ConfigureAwait(false),
                    "dsp" => await commands.SetDspEffectAsync(Required(request.DeviceID, "deviceID"), Required(request.InputID, "inputID"), effectId, enabled, token).ConfigureAwait(false),
                    _ => throw new InvalidRequestException("effectScope must be channel, input or dsp."),
                };
            case BridgeAction.SetInputMute:
                return await commands.SetInputAsync(Required(request.DeviceID, "deviceID"), Required(request.InputID, "inputID"), isMuted: Required(request.Mute, "mute"), cancellationToken: token).ConfigureAwait(false);
            case BridgeAction.SetInputGain:
                // Gain and mic/PC mix take Value first and fall back to Level. The error still
                // names "value".
                return await commands.SetInputAsync(Required(request.DeviceID, "deviceID"), Required(request.InputID, "inputID"), gain: Required(request.Value ?? request.Level, "value"), isPreview: request.IsPreview ?? false, cancellationToken: token).ConfigureAwait(false);
            case BridgeAction.SetInputMicPCMix:
                return await commands.SetInputAsync(Required(request.DeviceID, "deviceID"), Required(request.InputID, "inputID"), micPcMix: Required(request.Value ?? request.Level, "value"), isPreview: request.IsPreview ?? false, cancellationToken: token).ConfigureAwait(false);
            case BridgeAction.SetOutputMute:
                return await commands.SetOutputAsync(Required(request.DeviceID, "deviceID"), Required(request.OutputID, "outputID"), isMuted: Required(request.Mute, "mute"), cancellationToken: token).ConfigureAwait(false);
            default:
                // Output level prefers Level over Value, the reverse of the input setters.
                return await commands.SetOutputAsync(Required(request.DeviceID, "deviceID"), Required(request.OutputID, "outputID"), level: Required(request.Level ?? request.Value, "level"), isPreview: request.IsPreview ?? false, cancellationToken: token).ConfigureAwait(false);
        }
    }

    private async Task<bool> FadeAsync(AudioPresetChannel target, BridgeRequest request, CancellationToken token)
    {
        // The fade runs as a throwaway one-channel preset under a fresh id. A missing easing
        // becomes EaseInOut.
        var preset = new AudioPreset(Guid.NewGuid(), target.Name, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, [target]);
        var summary = await presets.ApplyAsync(preset, request.FadeDuration ?? 0, request.FadeEasing ?? MuteFadeCurve.EaseInOut, token).ConfigureAwait(false);
        // The change counts as accepted only when no part of the fade failed.
        return summary.Failed == 0;
    }

    private async Task<BridgeResponse> ApplyPresetAsync(BridgeRequest request, CancellationToken token)
    {
        var preset = Required(request.AudioPreset, "audioPreset");
        // A missing fade duration means 0 and a missing easing means EaseInOut. The full restore
        // summary goes back with the ack so the client can see partial failures.
        var summary = await presets.ApplyAsync(preset, request.AudioPresetFadeDuration ?? 0, request.AudioPresetFadeEasing ?? MuteFadeCurve.EaseInOut, token).ConfigureAwait(false);
        return Ack(BridgeAction.ApplyAudioPresetAck, summary.Failed == 0, request) with { RestoreSummary = summary };
    }

    private async Task<BridgeResponse> OpenApplicationsAsync(BridgeRequest request, CancellationToken token)
    {
        // Discovery is prepared before the icon wait, and only after both is the snapshot read.
        await applications.PrepareAsync(token).ConfigureAwait(false);
        // Icons that are still loading get a bounded wait; the list goes out with what is ready.
        await applications.WaitForIconsAsync(IconWait, token).ConfigureAwait(false);
        // A discovery error turns the reply into a failure but still sends whatever application
        // list the snapshot holds.
        var snapshot = applications.GetSnapshot();
        return new BridgeResponse
        {
            Action = BridgeAction.OpenApplications,
            OpenApplications = snapshot.Applications,
            Success = snapshot.Error is null,
            Error = snapshot.Error,
            RequestID = request.RequestID,
        };
    }

    private async Task<BridgeResponse> AddApplicationAsync(BridgeRequest request, CancellationToken token)
    {
        var channelId = Required(request.ChannelID, "channelID");
        var appId = Required(request.AppID, "appID");
        // Only an application the discovery still lists may be routed, so a stale id never reaches Wave Link.
        if (!applications.IsCurrent(appId))
            return Failure(BridgeAction.AddChannelAppAck, "The application is no longer available. Refresh the list and try again.", request.RequestID);
        // A request without a display name uses the app id as the name.
        var added = await commands.AddApplicationAsync(channelId, appId, request.AppName ?? appId, token).ConfigureAwait(false);
        return Ack(BridgeAction.AddChannelAppAck, added, request);
    }

    /// <summary>
    /// Looks in the live snapshot. When Wave Link is disconnected and the channel is not listed,
    /// the request gets an error reply.
    /// </summary>
    private Channel Channel(string id) =>
        commands.GetSnapshot().Channels.FirstOrDefault(channel => channel.Id == id) ?? throw new InvalidRequestException("The channel is not known.");

    /// <summary>
    /// Error is the marker for "no ack". HandleAsync uses it to reject an action as unsupported.
    /// </summary>
    private static BridgeAction AckFor(BridgeAction action) => action switch
    {
        BridgeAction.SetMute => BridgeAction.SetMuteAck,
        BridgeAction.SetLevel => BridgeAction.SetLevelAck,
        BridgeAction.SetMixMute or BridgeAction.SetMixLevel => BridgeAction.SetMixAck,
        BridgeAction.SetEffect => BridgeAction.SetEffectAck,
        BridgeAction.AddChannelApp => BridgeAction.AddChannelAppAck,
        BridgeAction.SetInputMute or BridgeAction.SetInputGain or BridgeAction.SetInputMicPCMix => BridgeAction.SetInputDeviceAck,
        BridgeAction.SetOutputMute or BridgeAction.SetOutputLevel => BridgeAction.SetOutputDeviceAck,
        BridgeAction.ApplyAudioPreset => BridgeAction.ApplyAudioPresetAck,
        BridgeAction.LaunchWaveLink => BridgeAction.LaunchWaveLinkAck,
        _ => BridgeAction.Error,
    };

    /// <summary>
    /// Two overloads are needed because T? means a nullable reference here and Nullable&lt;T&gt; in
    /// the struct version. Both throw an exception the client sees as "The request needs name."
    /// </summary>
    private static T Required<T>(T? value, string name) where T : class =>
        value ?? throw new InvalidRequestException($"The request needs {name}.");

    private static T Required<T>(T? value, string name) where T : struct =>
        value ?? throw new InvalidRequestException($"The request needs {name}.");

    /// <summary>
    /// Only a string that parses as a GUID is echoed. A numeric or malformed requestID yields a
    /// reply without an id.
    /// </summary>
    private static Guid? RequestId(JsonElement request) =>
        request.ValueKind == JsonValueKind.Object && request.TryGetProperty("requestID", out var id) && id.ValueKind == JsonValueKind.String && id.TryGetGuid(out var value) ? value : null;

    /// <summary>
    /// A false result from Wave Link always gets the same generic message. Which part failed is not
    /// reported.
    /// </summary>
    private static BridgeResponse Ack(BridgeAction action, bool success, BridgeRequest request) => new()
    {
        Action = action,
        Success = success,
        Error = success ? null : "Wave Link did not accept the change.",
        RequestID = request.RequestID,
    };

    private static BridgeResponse Failure(BridgeAction action, string error, Guid? requestId) =>
        new() { Action = action, Success = false, Error = error, RequestID = requestId };

    /// <summary>
    /// Every reply is serialized with WireJson.Options, the same options used to read requests.
    /// </summary>
    private static BridgeRouterResult Reply(BridgeResponse response) => new(Serialize(response));

    /// <summary>A request that lacks a field its action needs, or names a target that is not there.</summary>
    private sealed class InvalidRequestException(string message) : Exception(message);

    private static string Serialize(BridgeResponse response) => JsonSerializer.Serialize(response, WireJson.Options);
}
