/*
 * Holds one channel as received; every list defaults to an empty array and strings to empty, so
 * ChannelSnapshot.FromChannel can project it without null checks.
 */
using System;
using System.Collections.Generic;

namespace WaveLinkControl.Core.Protocol;

public sealed record Channel()
{
    /// <summary>
    /// Stays "unknown" when the incoming data gives no type.
    /// </summary>
    public string Type { get; init; } = "unknown";
    public IReadOnlyList<Effect> Effects { get; init; } = Array.Empty<Effect>();
    public IReadOnlyList<Mix> Mixes { get; init; } = Array.Empty<Mix>();
    public string Name { get; init; } = "";

    // Wave Link 3 sends 0..1; snapshots and presets read a value above 1 as a percentage
    public double Level { get; init; } = 0;
    public ChannelImage? Image { get; init; }
    public string Id { get; init; } = "";
    public bool IsMuted { get; init; } = false;
    public IReadOnlyList<ChannelApp> Apps { get; init; } = Array.Empty<ChannelApp>();
}
