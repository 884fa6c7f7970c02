/*
 * Command surface for controlling Wave Link. It offers a synchronous snapshot read and
 * asynchronous setters for channels, mixes, effects, inputs and outputs. It can also add an
 * application to a channel and launch Wave Link. Every command returns a Task<bool> and takes an
 * optional cancellation token.
 */
namespace WaveLinkControl.Core.Presets;

public interface IWaveLinkCommands
{
    WaveLinkControlSnapshot GetSnapshot();

    /// <summary>
    /// The nullable level and mute arguments default to null, so a caller can name only the
    /// properties it passes.
    /// </summary>
    Task<bool> SetChannelAsync(
        string channelId,
        double? level = null,
        bool? isMuted = null,
        CancellationToken cancellationToken = default);

    Task<bool> SetMixAsync(
        string channelId,
        string mixId,
        double? level = null,
        bool? isMuted = null,
        CancellationToken cancellationToken = default);

    Task<bool> SetChannelEffectAsync(
        string channelId,
        string effectId,
        bool isEnabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SetDspEffectAsync and SetEffectAsync have identical parameter lists, so only the method name
    /// tells the two calls apart.
    /// </summary>
    Task<bool> SetDspEffectAsync(
        string deviceId,
        string inputId,
        string effectId,
        bool isEnabled,
        CancellationToken cancellationToken = default);

    Task<bool> SetEffectAsync(
        string deviceId,
        string inputId,
        string effectId,
        bool isEnabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// isPreview is a plain bool that defaults to false, unlike the nullable values beside it.
    /// </summary>
    Task<bool> SetInputAsync(
        string deviceId,
        string inputId,
        bool? isMuted = null,
        double? gain = null,
        double? micPcMix = null,
        bool isPreview = false,
        CancellationToken cancellationToken = default);

    Task<bool> SetOutputAsync(
        string deviceId,
        string outputId,
        bool? isMuted = null,
        double? level = null,
        bool isPreview = false,
        CancellationToken cancellationToken = default);

    Task<bool> AddApplicationAsync(
        string channelId,
        string appId,
        string appName,
        CancellationToken cancellationToken = default);

    Task<bool> LaunchWaveLinkAsync(
        CancellationToken cancellationToken = default);
}
