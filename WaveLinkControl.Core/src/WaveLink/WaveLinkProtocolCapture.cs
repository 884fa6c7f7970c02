/*
 * Captures protocol frames from any number of threads into a JSON-lines file for a limited time.
 * `Record` queues copies of frames on a bounded channel under several frame and byte budgets, and
 * one background writer sanitizes each frame and writes it to a temporary file. A capture ends
 * exactly once through `Complete`, whichever comes first of the duration timer, cancellation, a
 * budget, `StopAsync` or a file error. The writer then drains the queue, writes a summary line,
 * moves the file to the target path, publishes the final status and raises `StatusChanged`. The
 * counters on the shared `Session` are touched only through `Interlocked` or `Volatile`.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;

namespace WaveLinkControl.Core.WaveLink;

public sealed class WaveLinkProtocolCapture : IAsyncDisposable
{
    /// <summary>
    /// Guards `active` and `status`; every update to either is made while holding this lock.
    /// </summary>
    private readonly object gate = new();
    private Session? active;
    private ProtocolCaptureStatus status = ProtocolCaptureStatus.Idle;
    public ProtocolCaptureStatus Status
    {
        get
        {
            lock (gate)
            {
                // While capturing, the stored status still holds zero counts, so the live counters
                // of the session are merged into the copy returned.
                if (status.Phase != ProtocolCapturePhase.Capturing || active is null)
                    return Volatile.Read(ref status);
                var current = Volatile.Read(ref status);
                return current with { FrameCount = Volatile.Read(ref active.WrittenFrames), DroppedFrames = Volatile.Read(ref active.DroppedFrames) };
            }
        }
    }

    public event EventHandler<ProtocolCaptureStatusChangedEventArgs>? StatusChanged;

    public CancellationToken CaptureCancellationToken
    {
        get
        {
            // The token belongs to the running session and is cancelled in the writer's final
            // step, or earlier if the caller's token passed to `Start` is cancelled.
            lock (gate)
                return status.Phase == ProtocolCapturePhase.Capturing
                    ? active?.Cancellation.Token ?? CancellationToken.None : CancellationToken.None;
        }
    }

    public ProtocolCaptureStatus RejectStart(string reason)
    {
        ProtocolCaptureStatus changed;
        lock (gate)
        {
            // `Monitor` locks are re-entrant, so reading `Status` while holding `gate` does not
            // deadlock.
            if (status.Phase == ProtocolCapturePhase.Capturing) return Status;
            // Any reason other than "notConnected" is stored as "unavailable"; an active capture
            // is left untouched.
            changed = status = new(ProtocolCapturePhase.Failed, null, DateTimeOffset.UtcNow, 0, 0, null, reason == "notConnected" ? "notConnected" : "unavailable");
        }
        Notify(changed);
        return changed;
    }

    /// <summary>
    /// Starts a capture with the default limits into a temporary file beside the target; the file
    /// appears at the target only when the capture ends. A running capture is returned as it is.
    /// </summary>
    public ProtocolCaptureStatus Start(string artifactPath, CancellationToken cancellationToken = default)
    {
        ProtocolCaptureStatus changed;
        lock (gate)
        {
            if (status.Phase == ProtocolCapturePhase.Capturing) return Status;
            var target = Path.GetFullPath(artifactPath);
            // For example, a target of `caps\run.jsonl` gives `caps\.run.jsonl.<32 hex
            // digits>.tmp` in the same directory, and `CreateNew` fails if that name already
            // exists.
            var temporary = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
            FileStream? stream = null;
            try { stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            if (stream is null)
                changed = status = new(ProtocolCapturePhase.Failed, null, DateTimeOffset.UtcNow, 0, 0, null, "fileUnavailable");
            else
            {
                var session = new Session(stream, new ProtocolCaptureLimits(), cancellationToken, target, temporary);
                active = session;
                changed = status = new(ProtocolCapturePhase.Capturing, DateTimeOffset.UtcNow, null, 0, 0, target, null);
                // `active` and the Capturing status are set before the timer, registration and
                // worker start. A caller token that is already cancelled fires `Complete` at once,
                // and the worker then writes only the metadata and summary lines.
                session.Timer = EndAfterDurationAsync(session);
                session.Registration = session.Cancellation.Token.Register(() => Complete(session, "cancelled"));
                session.Worker = Task.Run(() => WriteAsync(session));
            }
        }
        Notify(changed);
        return changed;
    }

    private static async Task EndAfterDurationAsync(Session session)
    {
        try
        {
            // `Complete` or the writer's cleanup cancels this delay, and the resulting
            // `OperationCanceledException` is swallowed.
            await Task.Delay(session.Limits.Duration, session.TimerCancellation.Token).ConfigureAwait(false);
            Complete(session, "durationElapsed");
        }
        catch (OperationCanceledException) { }
    }

    public void Record(string direction, ReadOnlyMemory<byte> frame)
    {
        var session = Volatile.Read(ref active);
        // The end check repeats after `Producers` is raised. If `Complete` ran in between, it may
        // have seen zero producers and already completed the channel.
        if (session is null || Volatile.Read(ref session.EndReason) is not null) return;
        Interlocked.Increment(ref session.Producers);
        try
        {
            if (Volatile.Read(ref session.EndReason) is not null) return;
            var observed = Interlocked.Increment(ref session.ObservedFrames);
            // With `MaximumFrames` = 3, frames 1 to 3 are accepted and frame 3 ends the capture at
            // the bottom. A concurrent fourth call sees 4 and is dropped.
            if (observed > session.Limits.MaximumFrames) { Interlocked.Increment(ref session.DroppedFrames); Complete(session, "frameLimit"); return; }
            // `InputBytes` also counts oversized frames. The frame that crosses the budget is
            // dropped and ends the capture.
            if (Interlocked.Add(ref session.InputBytes, frame.Length) > session.Limits.MaximumInputBytes)
            { Interlocked.Increment(ref session.DroppedFrames); Complete(session, "inputByteLimit"); return; }
            // Oversized frames reserve no queue bytes and travel with null bytes, so the writer
            // can log a "frameTooLarge" placeholder that keeps only their length.
            var reserved = frame.Length <= session.Limits.MaximumFrameBytes ? frame.Length : 0;
            var pending = Interlocked.Add(ref session.PendingBytes, reserved);
            // The reservation is taken first and undone if over budget. With a budget of 1000 and
            // 900 pending, a 200-byte frame reaches 1100, is rolled back to 900 and is counted as
            // a queue overflow.
            if (pending > session.Limits.MaximumQueuedBytes)
            {
                Interlocked.Add(ref session.PendingBytes, -reserved);
                Interlocked.Increment(ref session.DroppedFrames);
                Interlocked.Increment(ref session.QueueOverflowFrames);
                // The last allowed frame must still end the capture, even when it is dropped here.
                if (observed == session.Limits.MaximumFrames) Complete(session, "frameLimit");
                return;
            }
            UpdatePeak(ref session.PeakQueuedBytes, pending);
            byte[]? retained = null;
            try
            {
                if (reserved != 0) retained = frame.ToArray();
                var item = new RawFrame(direction == "sent" ? "sent" : "received", retained,
                    frame.Length, (long)Stopwatch.GetElapsedTime(session.Started).TotalMilliseconds);
                // Because the channel uses `FullMode.Wait`, `TryWrite` returns false when
                // `MaximumQueuedFrames` are waiting or the channel is completed. The frame is then
                // dropped instead of blocking the producer.
                if (!session.Queue.Writer.TryWrite(item))
                {
                    if (retained is not null) Array.Clear(retained);
                    Interlocked.Add(ref session.PendingBytes, -reserved);
                    Interlocked.Increment(ref session.DroppedFrames);
                    Interlocked.Increment(ref session.QueueOverflowFrames);
                }
            }
            catch
            {
                if (retained is not null) Array.Clear(retained);
                Interlocked.Add(ref session.PendingBytes, -reserved);
                Interlocked.Increment(ref session.DroppedFrames);
            }
            if (observed == session.Limits.MaximumFrames) Complete(session, "frameLimit");
        }
        catch { Interlocked.Increment(ref session.DroppedFrames); }
        finally
        {
            // The last producer to leave after the capture ended completes the channel, since
            // `Complete` skipped that step while producers were inside.
            if (Interlocked.Decrement(ref session.Producers) == 0 && Volatile.Read(ref session.EndReason) is not null)
                session.Queue.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Compare-and-swap loop: it retries against the newest peak until its value is stored or a
    /// larger one is already there.
    /// </summary>
    private static void UpdatePeak(ref long peak, long value)
    {
        var observed = Volatile.Read(ref peak);
        while (value > observed)
        {
            var prior = Interlocked.CompareExchange(ref peak, value, observed);
            if (prior == observed) return;
            observed = prior;
        }
    }

    public async Task StopAsync()
    {
        Session? session;
        lock (gate) session = active;
        // This has no effect if the session already ended. `active` is never cleared, so later
        // calls just await the finished worker.
        if (session is not null) Complete(session, "stopped");
        var worker = session?.Worker;
        if (worker is not null) await worker.ConfigureAwait(false);
    }

    public Task WaitForCompletionAsync()
    {
        // Returns the worker of the most recent session, or a completed task if none was started.
        lock (gate) return active?.Worker ?? Task.CompletedTask;
    }

    private static void Complete(Session session, string reason)
    {
        // The first reason wins; later calls return here and change nothing.
        if (Interlocked.CompareExchange(ref session.EndReason, reason, null) is not null) return;
        session.TimerCancellation.Cancel();
        // Completing the channel lets the writer's `ReadAllAsync` finish after the queued frames
        // are drained.
        if (Volatile.Read(ref session.Producers) == 0) session.Queue.Writer.TryComplete();
    }

    private async Task WriteAsync(Session session)
    {
        var fileUnavailable = false;
        var omitAll = false;
        var fileSequence = 0;
        // The count starts at 512 instead of the metadata size, and the check below subtracts
        // another 512. Lines are refused once the written line bytes, including newlines, would
        // pass `MaximumArtifactBytes` − 1024; with 10,000 that is 8,976.
        long artifactBytes = 512;
        try
        {
            try
            {
                var metadata = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    schema = "wavelink-sanitized-protocol/v1",
                    durationSeconds = session.Limits.Duration.TotalSeconds,
                    maximumFrames = session.Limits.MaximumFrames,
                    maximumFrameBytes = session.Limits.MaximumFrameBytes,
                    maximumInputBytes = session.Limits.MaximumInputBytes,
                    maximumArtifactBytes = session.Limits.MaximumArtifactBytes,
                    maximumQueuedFrames = session.Limits.MaximumQueuedFrames,
                    maximumQueuedBytes = session.Limits.MaximumQueuedBytes
                });
                await WriteLineAsync(session.Stream, metadata).ConfigureAwait(false);

                await foreach (var raw in session.Queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    var counted = false;
                    try
                    {
                        // After the artifact limit is hit, the remaining frames are counted as
                        // dropped and released without being written.
                        if (omitAll)
                        {
                            CountFrameDrop(session, ref counted);
                            continue;
                        }
                        byte[] line;
                        try
                        {
                            // Null bytes with a nonzero length marks an oversized frame. Empty
                            // frames also have null bytes, but they go to the sanitizer as an
                            // empty array.
                            if (raw.Bytes is null && raw.Length != 0)
                            {
                                var sequence = ++fileSequence;
                                line = JsonSerializer.SerializeToUtf8Bytes(new { sequence, ms = raw.ElapsedMs,
                                    direction = raw.Direction, length = raw.Length, omitted = "frameTooLarge" });
                                CountFrameDrop(session, ref counted);
                            }
                            else
                            {
                                // Only frames that reach the writer get a sequence number, so
                                // frames dropped in `Record` or after the artifact limit leave no
                                // gap.
                                var sequence = ++fileSequence;
                                line = session.Sanitizer.Sanitize(raw.Direction, raw.Bytes ?? [], sequence,
                                    raw.ElapsedMs, session.Limits.MaximumFrameBytes);
                                // A frame the sanitizer reports as omitted is counted as dropped,
                                // but its line is still written.
                                if (session.Sanitizer.LastFrameOmitted) CountFrameDrop(session, ref counted);
                            }
                        }
                        catch
                        {
                            // The sequence was already advanced before serializing or sanitizing
                            // failed, so the placeholder reuses that number.
                            line = JsonSerializer.SerializeToUtf8Bytes(new { sequence = fileSequence,
                                direction = raw.Direction, omitted = "sanitizerLimit", length = raw.Length });
                            CountFrameDrop(session, ref counted);
                        }
                        // A single line over 512 KiB also ends the capture. This frame and all
                        // later ones are dropped.
                        if (line.Length > 512 * 1024 ||
                            artifactBytes + line.Length + 1 > session.Limits.MaximumArtifactBytes - 512)
                        {
                            CountFrameDrop(session, ref counted);
                            omitAll = true;
                            Complete(session, "artifactByteLimit");
                            continue;
                        }
                        await WriteLineAsync(session.Stream, line).ConfigureAwait(false);
                        artifactBytes += line.Length + 1;
                        Interlocked.Increment(ref session.WrittenFrames);
                    }
                    catch
                    {
                        CountFrameDrop(session, ref counted);
                        // A write failure is rethrown to the outer catch, which marks the file
                        // unavailable.
                        throw;
                    }
                    finally { Release(session, raw); }
                }

                // The channel completes only after `EndReason` is set and no producer is inside
                // `Record`, so the counters are stable here.
                var summary = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    summary = true,
                    reason = session.EndReason ?? "stopped",
                    framesWritten = session.WrittenFrames,
                    framesDropped = session.DroppedFrames,
                    queueOverflows = session.QueueOverflowFrames,
                    peakQueuedBytes = session.PeakQueuedBytes
                });
                await WriteLineAsync(session.Stream, summary).ConfigureAwait(false);
                await session.Stream.FlushAsync().ConfigureAwait(false);
            }
            catch { fileUnavailable = true; Complete(session, "fileUnavailable"); }
        }
        finally
        {
            // Frames still queued after a failure are counted as dropped and their buffers
            // cleared.
            await foreach (var raw in session.Queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                Interlocked.Increment(ref session.DroppedFrames);
                Release(session, raw);
            }
            // The stream is closed before the move, and the timer is awaited before its token
            // source is disposed.
            try { await session.Stream.DisposeAsync().ConfigureAwait(false); } catch { fileUnavailable = true; }
            session.TimerCancellation.Cancel();
            if (session.Timer is not null) await session.Timer.ConfigureAwait(false);
            bool placed = false;
            // The move replaces any existing file at the target. On failure the temporary file is
            // deleted and no artifact path is reported.
            try { File.Move(session.TemporaryPath, session.TargetPath, overwrite: true); placed = true; }
            catch
            {
                fileUnavailable = true;
                try { File.Delete(session.TemporaryPath); } catch { }
            }
            session.Sanitizer.Clear();
            ProtocolCaptureStatus changed;
            lock (gate)
            {
                // Status is replaced only while this session is still `active`; otherwise the
                // current status is reported unchanged.
                if (ReferenceEquals(active, session))
                {
                    status = status with { Phase = fileUnavailable ? ProtocolCapturePhase.Failed : ProtocolCapturePhase.Completed,
                        CompletedAt = DateTimeOffset.UtcNow, ArtifactPath = placed ? session.TargetPath : null,
                        CompletionReason = fileUnavailable ? "fileUnavailable" : (session.EndReason ?? "stopped"),
                        FrameCount = session.WrittenFrames, DroppedFrames = session.DroppedFrames };
                }
                changed = status;
            }
            // This signals `CaptureCancellationToken` holders. The registered `Complete` callback
            // runs but does nothing, because `EndReason` is already set.
            session.Cancellation.Cancel();
            Notify(changed);
            session.Registration.Dispose(); session.Cancellation.Dispose(); session.TimerCancellation.Dispose();
        }
    }

    /// <summary>
    /// The newline is the "+ 1" added to `artifactBytes` for each line.
    /// </summary>
    private static async Task WriteLineAsync(FileStream stream, byte[] line)
    {
        await stream.WriteAsync(line).ConfigureAwait(false);
        await stream.WriteAsync("\n"u8.ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a frame from being counted twice when several paths touch it, such as sanitizer
    /// omission followed by the artifact limit.
    /// </summary>
    private static void CountFrameDrop(Session session, ref bool counted)
    {
        if (counted) return;
        Interlocked.Increment(ref session.DroppedFrames);
        counted = true;
    }

    private static void Release(Session session, RawFrame raw)
    {
        if (raw.Bytes is null) return;
        Array.Clear(raw.Bytes);
        // The array length equals the bytes reserved in `Record`, since bytes are retained only
        // when the whole frame length was reserved.
        Interlocked.Add(ref session.PendingBytes, -raw.Bytes.Length);
    }

    private void Notify(ProtocolCaptureStatus changed)
    {
        // Runs outside the lock, and listener exceptions are swallowed so they cannot break
        // `Start` or the writer's cleanup.
        try { StatusChanged?.Invoke(this, new(changed)); } catch { }
    }

    /// <summary>
    /// Holds the state of one capture. Counters are plain public fields so that `Interlocked` and
    /// `Volatile` can take them by reference.
    /// </summary>
    private sealed class Session
    {
        public Session(FileStream stream, ProtocolCaptureLimits limits, CancellationToken cancellationToken,
            string targetPath, string temporaryPath)
        {
            Stream = stream; TargetPath = targetPath; TemporaryPath = temporaryPath; Limits = limits;
            Queue = Channel.CreateBounded<RawFrame>(new BoundedChannelOptions(limits.MaximumQueuedFrames)
            { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
            Sanitizer = new();
            // Linked so that cancelling the caller's token also cancels this capture.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            TimerCancellation = new(); Started = Stopwatch.GetTimestamp();
        }
        public FileStream Stream { get; }
        public string TargetPath { get; }
        public string TemporaryPath { get; }
        public ProtocolCaptureLimits Limits { get; }
        public Channel<RawFrame> Queue { get; }
        public ProtocolFrameSanitizer Sanitizer { get; }
        public CancellationTokenSource Cancellation { get; }
        public CancellationTokenSource TimerCancellation { get; }
        public int Producers, ObservedFrames, WrittenFrames, DroppedFrames, QueueOverflowFrames;
        public long InputBytes, PendingBytes, PeakQueuedBytes;
        public long Started { get; }
        public string? EndReason;
        public CancellationTokenRegistration Registration { get; set; }
        public Task? Worker { get; set; }
        public Task? Timer { get; set; }
    }
    /// <summary>
    /// `Bytes` is null for oversized or empty frames, and `Length` always keeps the original size.
    /// </summary>
    private sealed record RawFrame(string Direction, byte[]? Bytes, int Length, long ElapsedMs);
    public ValueTask DisposeAsync() => new(StopAsync());
}
