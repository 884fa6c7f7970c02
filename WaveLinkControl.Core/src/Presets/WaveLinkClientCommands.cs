/*
 * Turns each command into a single request record sent to an IWaveLinkClient and awaits that call.
 * Each setter returns true once the client call completes, and a failure surfaces as an exception
 * from the await. Launching uses an optional injected delegate, falling back to starting the
 * client. The snapshot method copies four collections from the client's snapshot into a
 * WaveLinkControlSnapshot.
 */
using WaveLinkControl.Core.WaveLink;

using ChannelApp = WaveLinkControl.Core.Protocol.ChannelApp;

namespace WaveLinkControl.Core.Presets;

public sealed class WaveLinkClientCommands : IWaveLinkCommands
{
    private readonly IWaveLinkClient _client;
    /// <summary>
    /// When null, LaunchWaveLinkAsync starts the client instead of calling this delegate.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>>? _launchWaveLink;

    public WaveLinkClientCommands(IWaveLinkClient client, Func<CancellationToken, Task<bool>>? launchWaveLink = null)
    {
        _client = client;
        _launchWaveLink = launchWaveLink;
    }

    public WaveLinkControlSnapshot GetSnapshot()
    {
        // Reading Snapshot once into a local keeps all four collections from the same object, even
        // if the property returns a new one between reads.
        var snapshot = _client.Snapshot;
        return new WaveLinkControlSnapshot(snapshot.Channels, snapshot.InputDevices, snapshot.OutputDevices, snapshot.ChannelMeters);
    }

    public async Task<bool> SetChannelAsync(string channelId, double? level = null, bool? isMuted = null, CancellationToken cancellationToken = default)
    {
        // Null level or isMuted is passed through as a null field of the request.
        await _client.SetChannelAsync(new SetChannelParameters(
            channelId,
            IsMuted: isMuted,
            Level: level),
            cancellationToken).ConfigureAwait(false);
        // The setters never return false, since a failed client call throws before reaching this
        // line.
        return true;
    }

    public async Task<bool> SetMixAsync(string channelId, string mixId, double? level = null, bool? isMuted = null, CancellationToken cancellationToken = default)
    {
        await _client.SetChannelAsync(new SetChannelParameters(
                channelId,
                Mixes: [new SetChannelMix(mixId, level, isMuted)]),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> SetChannelEffectAsync(string channelId, string effectId, bool isEnabled, CancellationToken cancellationToken = default)
    {
        await _client.SetChannelAsync(new SetChannelParameters(
                channelId,
                Effects: [new SetInputDeviceEffect(effectId, isEnabled)]),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> SetDspEffectAsync(string deviceId, string inputId, string effectId, bool isEnabled, CancellationToken cancellationToken = default)
    {
        await _client.SetInputDeviceAsync(new SetInputDeviceParameters(
                deviceId,
                [new SetInputDeviceInput(inputId, null, null, null, null, [new SetInputDeviceEffect(effectId, isEnabled)])]),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> SetEffectAsync(string deviceId, string inputId, string effectId, bool isEnabled, CancellationToken cancellationToken = default)
    {
        await _client.SetInputDeviceAsync(new SetInputDeviceParameters(
                deviceId,
                [new SetInputDeviceInput(inputId, null, null, null, [new SetInputDeviceEffect(effectId, isEnabled)], null)]),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> SetInputAsync(string deviceId, string inputId, bool? isMuted = null, double? gain = null, double? micPcMix = null, bool isPreview = false, CancellationToken cancellationToken = default)
    {
        await _client.SetInputDeviceAsync(new SetInputDeviceParameters(
            deviceId,
            [new SetInputDeviceInput(
                inputId,
                isMuted,
                gain is null ? null : new SetInputDeviceGain(gain.Value),
                micPcMix is null ? null : new SetInputDeviceMicPCMix(micPcMix.Value))]),
            cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> SetOutputAsync(string deviceId, string outputId, bool? isMuted = null, double? level = null, bool isPreview = false, CancellationToken cancellationToken = default)
    {
        // The output change is nested in a payload inside the parameters, with one output entry
        // for the given device.
        await _client.SetOutputDeviceAsync(new SetOutputDeviceParameters(new SetOutputDevicePayload(
                deviceId,
                [new SetOutputDeviceOutput(outputId, isMuted, level)])),
                cancellationToken)
                .ConfigureAwait(false);
        return true;
    }

    public async Task<bool> AddApplicationAsync(string channelId, string appId, string appName, CancellationToken cancellationToken = default)
    {
        // Only appId and channelId reach the client, in that order.
        await _client.AddToChannelAsync(
            appId,
            channelId,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> LaunchWaveLinkAsync(CancellationToken cancellationToken = default)
    {
        if (_launchWaveLink is not null)
        {
            // The delegate's result is returned as is, so this is the one command here that can
            // yield false.
            return await _launchWaveLink(cancellationToken).ConfigureAwait(false);
        }

        // With no delegate, starting the client counts as success once StartAsync completes.
        await _client.StartAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
