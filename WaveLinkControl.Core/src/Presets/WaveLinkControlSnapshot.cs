/*
 * Groups channels, input devices, output devices and level meters into one record, with a shared
 * empty instance.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Presets;

public sealed record WaveLinkControlSnapshot(
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<ElgatoInputDevice> InputDevices,
    IReadOnlyList<ElgatoOutputDevice> OutputDevices,
    IReadOnlyList<ChannelLevelMeterSnapshot> Meters)
{
    /// <summary>
    /// Uses zero-length arrays, so reading Empty yields lists with no items instead of null lists.
    /// </summary>
    public static readonly WaveLinkControlSnapshot Empty = new(
        Array.Empty<Channel>(),
        Array.Empty<ElgatoInputDevice>(),
        Array.Empty<ElgatoOutputDevice>(),
        Array.Empty<ChannelLevelMeterSnapshot>());
}
