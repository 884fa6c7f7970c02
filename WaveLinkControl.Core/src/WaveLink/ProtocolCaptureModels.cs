/*
 * Defines shared capture data: an immutable status snapshot of phase, timing, frame counts and
 * result, event args carrying one snapshot, and size and time limits whose defaults callers
 * override with init.
 */
namespace WaveLinkControl.Core.WaveLink;

public sealed record ProtocolCaptureStatus(
    ProtocolCapturePhase Phase,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    int FrameCount,
    int DroppedFrames,
    string? ArtifactPath,
    string? CompletionReason)
{
    /// <summary>
    /// Shared starting snapshot with no times, zero frames and no artifact or reason.
    /// </summary>
    public static readonly ProtocolCaptureStatus Idle = new(ProtocolCapturePhase.Idle, null, null, 0, 0, null, null);
}

public sealed class ProtocolCaptureStatusChangedEventArgs : EventArgs
{
    public ProtocolCaptureStatusChangedEventArgs(ProtocolCaptureStatus status)
    {
        Status = status;
    }

    public ProtocolCaptureStatus Status { get; }
}

public sealed record ProtocolCaptureLimits
{
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(60);
    public int MaximumFrames { get; init; } = 1_000;
    /// <summary>
    /// Byte defaults work out to 8 MiB per frame, 64 MiB of input, 4 MiB of artifact and 16 MiB
    /// queued.
    /// </summary>
    public int MaximumFrameBytes { get; init; } = 8 * 1024 * 1024;
    public long MaximumInputBytes { get; init; } = 64L * 1024 * 1024;
    public int MaximumArtifactBytes { get; init; } = 4 * 1024 * 1024;
    public int MaximumQueuedFrames { get; init; } = 128;
    public int MaximumQueuedBytes { get; init; } = 16 * 1024 * 1024;
}
