/*
 * Reply from the bridge: names the action, reports success or an error, and carries whichever
 * optional payloads apply.
 */
namespace WaveLinkControl.Core.Protocol;

using System;
using System.Collections.Generic;

public sealed record BridgeResponse
{
    public required BridgeAction Action { get; init; }
    /// <summary>
    /// Starts as a new default instance, so it is non-null when no initializer sets it.
    /// </summary>
    public BridgeCapabilities Capabilities { get; init; } = new();
    public IReadOnlyList<ChannelSnapshot>? Channels { get; init; }
    public IReadOnlyList<MacApplicationSnapshot>? OpenApplications { get; init; }
    public IReadOnlyList<ElgatoInputDevice>? InputDevices { get; init; }
    public IReadOnlyList<ElgatoOutputDevice>? OutputDevices { get; init; }
    public IReadOnlyList<ChannelLevelMeterSnapshot>? ChannelMeters { get; init; }
    public BridgeIdentitySnapshot? BridgeIdentity { get; init; }
    public BridgeHealthSnapshot? Health { get; init; }
    /// <summary>
    /// Marked required, like Action, so every object initializer must set it or compilation fails.
    /// </summary>
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public Guid? RequestID { get; init; }
    public AudioPresetRestoreSummary? RestoreSummary { get; init; }
}
