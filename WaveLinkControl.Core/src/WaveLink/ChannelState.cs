/*
 * Declares sealed records for channel and mix parameters, each keyed by an Id with every other
 * member nullable and null by default, and a channel-state diagnostic snapshot of counts and
 * flags.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

public sealed record SetChannelParameters(
    string Id,
    bool? IsMuted = null,
    double? Level = null,
    IReadOnlyList<SetChannelMix>? Mixes = null,
    IReadOnlyList<ChannelApp>? Apps = null,
    IReadOnlyList<SetInputDeviceEffect>? Effects = null
);

/// <summary>
/// Carried in the Mixes list of SetChannelParameters, with an Id per entry.
/// </summary>
public sealed record SetChannelMix(
    string Id,
    double? Level = null,
    bool? IsMuted = null
);

/// <summary>
/// Only the first three counts must be given; nullable members default to null and the other counts
/// to zero.
/// </summary>
public sealed record ChannelStateDiagnostic(
    int ChannelCount,
    int MixCount,
    int ChannelsWithIcons,
    int? ChangedChannelMixCount = null,
    bool? IconAvailable = null,
    bool? ExistingChannel = null,
    bool? ImagePresent = null,
    bool? MixesPresent = null,
    bool? AppsPresent = null,
    bool? EffectsPresent = null,
    int SuppressedNotifications = 0,
    int? PreviousChangedChannelMixCount = null,
    bool? IconWasAvailable = null,
    int SuppressedLossNotifications = 0,
    int MixCatalogCount = 0,
    int ChannelMixesWithNames = 0,
    int ChannelEffectCount = 0,
    int InputSoftwareEffectCount = 0,
    int InputDspEffectCount = 0,
    int UnresolvedMixNameCount = 0
);
