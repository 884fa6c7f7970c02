/*
 * One channel's saved level and mute state, with its per-mix settings and effects.
 */
namespace WaveLinkControl.Core.Protocol;

using System.Collections.Generic;

public sealed record AudioPresetChannel(
    string Id,
    string Name,
    double Level,
    bool IsMuted,
    IReadOnlyList<AudioPresetMix> Mixes,
    IReadOnlyList<AudioPresetEffect> Effects);
