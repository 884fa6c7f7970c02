/*
 * Immutable positional records hold snapshots of applications, channel effects and mix state,
 * preset effects, and the applied, skipped and failed counts of a preset restore.
 */
using System.Text.Json;

namespace WaveLinkControl.Core.Protocol;

public sealed record MacApplicationSnapshot(string Id, string Name, string IconData);

public sealed record ChannelAppSnapshot(string Id, string Name, string IconData);

public sealed record AudioPresetEffect(string Id, string Name, bool IsEnabled, string DeviceID, string InputID);

/// <summary>
/// Scope and ChannelID default to null when omitted.
/// </summary>
public sealed record ChannelEffectSnapshot(string Id, string Name, bool IsEnabled, string? Scope = null, string? ChannelID = null);

public sealed record ChannelMixSnapshot(string Id, string Name, double Level, bool IsMuted, string ImageName);

/// <summary>
/// All counts default to zero, so an empty summary needs no arguments.
/// </summary>
public sealed record AudioPresetRestoreSummary(int Applied = 0, int Skipped = 0, int Failed = 0);
