/*
 * Defines bridge message shapes: an identity snapshot, a request with one required action plus
 * optional nullable fields, and a capabilities record with defaults.
 */
using System.Collections.ObjectModel;

namespace WaveLinkControl.Core.Protocol;

public sealed record BridgeIdentitySnapshot(
    string DisplayName,
    string Platform = null);

/// <summary>
/// Only Action has to be set in the initializer. Any other member left out stays null, so null
/// means the field was not supplied.
/// </summary>
public sealed record BridgeRequest
{
    public required BridgeAction Action { get; init; }
    public string ChannelID { get; init; }
    public bool? Mute { get; init; }
    public double? Level { get; init; }
    public Guid? RequestID { get; init; }
    public BridgeClientMode? ClientMode { get; init; }
    public bool? IsPreview { get; init; }

    public string DeviceID { get; init; }
    public string InputID { get; init; }
    public string OutputID { get; init; }
    public string MixID { get; init; }
    public double? Value { get; init; }
    public string EffectID { get; init; }
    public string EffectScope { get; init; }
    public bool? IsEnabled { get; init; }

    public string AppID { get; init; }
    public string AppName { get; init; }

    public AudioPreset AudioPreset { get; init; }
    public double? AudioPresetFadeDuration { get; init; }
    public MuteFadeCurve? AudioPresetFadeEasing { get; init; }
    public double? FadeDuration { get; init; }
    public MuteFadeCurve? FadeEasing { get; init; }
}

public sealed record BridgeCapabilities
{
    /// <summary>
    /// These defaults apply unless an initializer overrides them; a with-expression copies values
    /// from its source record.
    /// </summary>
    public int ProtocolVersion { get; init; } = 2;

    /// <summary>
    /// Wrapping the array keeps callers from changing the default list through this interface.
    /// </summary>
    public IReadOnlyList<string> EffectScopes { get; init; } =
        new ReadOnlyCollection<string>(["channel", "input", "dsp"]);

    public string ApplicationCatalog { get; init; } = "upstreamRunningAndInstalledCandidates";

    public string CommandConfirmation { get; init; } = "bridgeAccepted";
}
