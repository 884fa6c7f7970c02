using System.Buffers;
using System.Text.Json;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

/// <summary>
/// Immutable view of the mixer state. Mixes and ApplicationVersion are init-only so existing
/// positional construction keeps working.
/// </summary>
public sealed record WaveLinkSnapshot(
    WaveLinkConnectionState ConnectionState,
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<ElgatoInputDevice> InputDevices,
    IReadOnlyList<ElgatoOutputDevice> OutputDevices,
    IReadOnlyList<ChannelLevelMeterSnapshot> ChannelMeters,
    DateTimeOffset? LastLiveSnapshotAt,
    DateTimeOffset? LastRetryAt)
{
    public IReadOnlyList<Mix> Mixes { get; init; } = Array.Empty<Mix>();
    public string? ApplicationVersion { get; init; }

    /// <summary>
    /// Shared starting value: disconnected, with empty lists and no timestamps. Mixes defaults to
    /// empty, and ApplicationVersion stays null.
    /// </summary>
    public static readonly WaveLinkSnapshot Empty = new(
        WaveLinkConnectionState.Disconnected,
        Array.Empty<Channel>(),
        Array.Empty<ElgatoInputDevice>(),
        Array.Empty<ElgatoOutputDevice>(),
        Array.Empty<ChannelLevelMeterSnapshot>(),
        null,
        null);
}

public sealed class WaveLinkSnapshotChangedEventArgs : EventArgs
{
    public WaveLinkSnapshotChangedEventArgs(WaveLinkSnapshot snapshot) => Snapshot = snapshot;
    public WaveLinkSnapshot Snapshot { get; }
}

/// <summary>
/// Carries the raw params of a notification. The JsonElement is only valid while the document that
/// produced it is still alive.
/// </summary>
public sealed class WaveLinkNotificationEventArgs : EventArgs
{
    public WaveLinkNotificationEventArgs(string method, JsonElement parameters)
    {
        Method = method;
        Parameters = parameters;
    }

    public string Method { get; }
    public JsonElement Parameters { get; }
}

/// <summary>
/// At is stamped in UTC when the event is built, not when the reported exchange happened. All other
/// fields are optional.
/// </summary>
public sealed class WaveLinkDiagnosticEventArgs : EventArgs
{
    public WaveLinkDiagnosticEventArgs(string category, string outcome, string? method = null, int? requestId = null, string? error = null, string? endpoint = null, ChannelStateDiagnostic? channelState = null)
    {
        At = DateTimeOffset.UtcNow;
        Category = category;
        Outcome = outcome;
        Method = method;
        RequestId = requestId;
        Error = error;
        Endpoint = endpoint;
        ChannelState = channelState;
    }

    public DateTimeOffset At { get; }
    public string Category { get; }
    public string Outcome { get; }
    public string? Method { get; }
    public int? RequestId { get; }
    public string? Error { get; }
    public string? Endpoint { get; }
    public ChannelStateDiagnostic? ChannelState { get; }
}
