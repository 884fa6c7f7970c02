/*
 * A channel's saved level and mute state within one mix.
 */
namespace WaveLinkControl.Core.Protocol;

public sealed record AudioPresetMix(
    string Id,
    string Name,
    double Level,
    bool IsMuted);
