/*
 * Restores a stored audio preset by comparing it with one live snapshot from the command interface
 * and sending only the values that differ. Level and mute differences on channels and mixes become
 * fade operations. Effect toggles start as tasks at once and are awaited before any level change.
 * With a zero fade duration the operations run one after another as single commands; otherwise
 * they all run at once as stepped fades. Each running fade is registered under a target key in a
 * shared dictionary, so a newer fade for the same channel or mix, or a SupersedeFade call, cancels
 * the older one.
 */
using System.Collections.Concurrent;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Presets;

/// <summary>Applies a stored preset through the Wave Link commands.</summary>
public sealed class PresetExecutor
{
    /// <summary>
    /// Applies to normalized 0–1 levels, so 0.005 is half a percent: 0.500 and 0.504 count as equal
    /// and are skipped.
    /// </summary>
    private const double EqualityTolerance = 0.005;
    private readonly IWaveLinkCommands _commands;
    /// <summary>
    /// Holds one cancellation source per running fade, keyed by target key. It is shared by
    /// concurrent ApplyAsync calls, so a later restore can stop an earlier one's fade on the same
    /// target.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeFades = new(StringComparer.Ordinal);

    public PresetExecutor(IWaveLinkCommands commands)
    {
        _commands = commands;
    }

    /// <summary>
    /// The snapshot is read once and every comparison uses it, so changes made elsewhere during the
    /// restore are not seen. Applied, skipped and failed are counted per property: level, mute or
    /// effect state.
    /// </summary>
    public async Task<AudioPresetRestoreSummary> ApplyAsync(
        AudioPreset preset,
        double fadeDuration = 0.0,
        MuteFadeCurve easing = MuteFadeCurve.EaseInOut,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // Durations are limited to 0–10 seconds, and a negative value becomes 0, which selects the
        // instant path below.
        fadeDuration = Math.Clamp(fadeDuration, 0.0, 10.0);
        var snapshot = _commands.GetSnapshot();
        // ToDictionary throws if the snapshot holds two channels with the same id.
        var channelsById = snapshot.Channels.ToDictionary(
            channel => channel.Id,
            StringComparer.Ordinal);
        var summary = new RestoreCounter();
        var operations = new List<FadeOperation>();
        var effectTasks = new List<Task<(int Applied, int Failed)>>();

        foreach (var targetChannel in preset.Channels)
        {
            if (!channelsById.TryGetValue(targetChannel.Id, out var currentChannel))
            {
                // A channel absent from the device counts every change the preset holds for it as
                // skipped: two for its level and mute, two per mix and one per effect. With 3
                // mixes and 2 effects that is 2 + 6 + 2 = 10.
                summary.Skipped += 2 + targetChannel.Mixes.Count * 2 + targetChannel.Effects.Count;
                continue;
            }

            CollectChannelOperation(targetChannel, currentChannel, summary, operations);
            CollectMixOperations(targetChannel, currentChannel, summary, operations);
            CollectEffectOperations(
                targetChannel,
                currentChannel,
                snapshot.InputDevices,
                summary,
                effectTasks,
                cancellationToken);
        }

        // The effect tasks are already running; awaiting them here in list order means every
        // effect toggle finishes before any level or mute change is sent.
        foreach (var effectTask in effectTasks)
        {
            var (applied, failed) = await effectTask.ConfigureAwait(false);
            summary.Applied += applied;
            summary.Failed += failed;
        }

        // Instant path: each operation sends one command with the final level and mute, and the
        // operations go out one after another.
        if (fadeDuration <= 0)
        {
            foreach (var operation in operations)
            {
                var succeeded = await operation.ApplyInstantAsync(
                    _commands,
                    cancellationToken).ConfigureAwait(false);
                summary.AddResult(operation.ChangeCount, succeeded);
            }

            return new AudioPresetRestoreSummary(
                summary.Applied,
                summary.Skipped,
                summary.Failed);
        }

        // Fade path: all operations run concurrently, each under its own supersession
        // registration.
        var results = await Task.WhenAll(operations.Select(operation =>
            ApplyFadeWithSupersessionAsync(
                operation,
                fadeDuration,
                easing,
                cancellationToken))).ConfigureAwait(false);

        foreach (var (changeCount, succeeded) in results)
        {
            summary.AddResult(changeCount, succeeded);
        }

        return new AudioPresetRestoreSummary(
            summary.Applied,
            summary.Skipped,
            summary.Failed);
    }

    /// <summary>Signals that an in-flight fade of the given target key should stop at its next step.</summary>
    public void SupersedeFade(string targetKey)
    {
        // TryRemove lets only one caller take the source, so it is cancelled and disposed once.
        // The fade then stops at its next cancellation check or delay.
        if (_activeFades.TryRemove(targetKey, out var cancellation))
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    private async Task<FadeResult> ApplyFadeWithSupersessionAsync(
        FadeOperation operation,
        double duration,
        MuteFadeCurve easing,
        CancellationToken cancellationToken)
    {
        // Linking means either the caller's token or a supersession stops this fade.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // If a fade for the same target is already registered, Replace cancels it and this source
        // takes its place.
        var registered = _activeFades.AddOrUpdate(
            operation.TargetKey,
            linkedCancellation,
            (_, previous) => Replace(previous, linkedCancellation));

        if (!ReferenceEquals(registered, linkedCancellation))
        {
            throw new InvalidOperationException("Unable to register fade operation.");
        }

        try
        {
            var succeeded = await operation.ApplyFadeAsync(
                _commands,
                duration,
                easing,
                linkedCancellation.Token).ConfigureAwait(false);
            return new FadeResult(operation.ChangeCount, succeeded);
        }
        catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // A fade stopped by supersession while the caller's token is still live counts its
            // changes as failed instead of throwing. Cancellation by the caller propagates out of
            // Task.WhenAll.
            return new FadeResult(operation.ChangeCount, Succeeded: false);
        }
        finally
        {
            // The KeyValuePair overload removes the entry only while it still holds this source,
            // so a newer fade that replaced this one keeps its registration.
            _activeFades.TryRemove(
                new KeyValuePair<string, CancellationTokenSource>(
                    operation.TargetKey,
                    linkedCancellation));
        }
    }

    private static CancellationTokenSource Replace(
        CancellationTokenSource previous,
        CancellationTokenSource replacement)
    {
        // The replaced source is only cancelled here; its own fade disposes it on exit through its
        // using declaration.
        previous.Cancel();
        return replacement;
    }

    private static void CollectChannelOperation(
        AudioPresetChannel target,
        Channel current,
        RestoreCounter summary,
        List<FadeOperation> operations)
    {
        // Both sides are normalized so that percent and fractional levels compare on one scale.
        var currentLevel = Normalize(current.Level);
        var targetLevel = Normalize(target.Level);
        var levelDiffers = !NearlyEqual(currentLevel, targetLevel);
        var muteDiffers = current.IsMuted != target.IsMuted;
        // Each unchanged property adds one skip, and the changed ones form the operation's change
        // count. A changed level with an unchanged mute gives Skipped + 1 and an operation with
        // change count 1.
        summary.Skipped += (levelDiffers ? 0 : 1) + (muteDiffers ? 0 : 1);

        if (!levelDiffers && !muteDiffers)
        {
            return;
        }

        operations.Add(new ChannelFadeOperation(
            target.Id,
            currentLevel,
            targetLevel,
            current.IsMuted,
            target.IsMuted,
            (levelDiffers ? 1 : 0) + (muteDiffers ? 1 : 0)));
    }

    private static void CollectMixOperations(
        AudioPresetChannel target,
        Channel current,
        RestoreCounter summary,
        List<FadeOperation> operations)
    {
        // Mixes are matched by id, and ToDictionary throws on duplicate mix ids. A preset mix
        // missing on the device skips both its level and its mute.
        var currentMixesById = current.Mixes.ToDictionary(mix => mix.Id, StringComparer.Ordinal);
        foreach (var targetMix in target.Mixes)
        {
            if (!currentMixesById.TryGetValue(targetMix.Id, out var currentMix))
            {
                summary.Skipped += 2;
                continue;
            }

            var currentLevel = Normalize(currentMix.Level);
            var targetLevel = Normalize(targetMix.Level);
            var levelDiffers = !NearlyEqual(currentLevel, targetLevel);
            var muteDiffers = currentMix.IsMuted != targetMix.IsMuted;
            summary.Skipped += (levelDiffers ? 0 : 1) + (muteDiffers ? 0 : 1);

            if (!levelDiffers && !muteDiffers)
            {
                continue;
            }

            operations.Add(new MixFadeOperation(
                target.Id,
                targetMix.Id,
                currentLevel,
                targetLevel,
                currentMix.IsMuted,
                targetMix.IsMuted,
                (levelDiffers ? 1 : 0) + (muteDiffers ? 1 : 0)));
        }
    }

    private void CollectEffectOperations(
        AudioPresetChannel target,
        Channel current,
        IReadOnlyList<ElgatoInputDevice> devices,
        RestoreCounter summary,
        List<Task<(int Applied, int Failed)>> tasks,
        CancellationToken cancellationToken)
    {
        foreach (var targetEffect in target.Effects)
        {
            // An effect that is absent, or already in the wanted state, counts as one skip.
            var currentEffect = current.Effects.FirstOrDefault(effect => effect.Id == targetEffect.Id);
            if (currentEffect is null || currentEffect.IsEnabled == targetEffect.IsEnabled)
            {
                summary.Skipped++;
                continue;
            }

            // The task starts here, so effect commands overlap with the rest of the collection.
            tasks.Add(ApplyEffectAsync(current.Id, targetEffect, cancellationToken));
        }
    }

    private async Task<(int Applied, int Failed)> ApplyEffectAsync(
        string channelId,
        AudioPresetEffect effect,
        CancellationToken cancellationToken)
    {
        // Maps the command's boolean result to an (applied, failed) pair for the summary.
        return await _commands.SetChannelEffectAsync(
            channelId,
            effect.Id,
            effect.IsEnabled,
            cancellationToken).ConfigureAwait(false)
            ? (1, 0)
            : (0, 1);
    }

    private static bool NearlyEqual(double left, double right)
    {
        return Math.Abs(left - right) <= EqualityTolerance;
    }

    private static double Normalize(double level)
    {
        // Values above 1 are read as percentages: 75 gives 0.75, 150 gives 1.5 and is clamped to
        // 1.0, and -0.2 is clamped to 0.
        return Math.Clamp(level > 1.0 ? level / 100.0 : level, 0.0, 1.0);
    }

    /// <summary>
    /// Only ApplyAsync's sequential flow updates this counter. Effect tasks and fade tasks return
    /// their results, which are added after they are awaited.
    /// </summary>
    private sealed class RestoreCounter
    {
        public int Applied { get; set; }

        public int Skipped { get; set; }

        public int Failed { get; set; }

        /// <summary>
        /// The outcome is all-or-nothing per operation: an operation covering both level and mute
        /// adds 2 to Applied or 2 to Failed.
        /// </summary>
        public void AddResult(int changeCount, bool succeeded)
        {
            if (succeeded)
            {
                Applied += changeCount;
                return;
            }

            Failed += changeCount;
        }
    }

    /// <summary>
    /// Pairs an operation's change count with its outcome so that Task.WhenAll results can be
    /// summed.
    /// </summary>
    private readonly record struct FadeResult(int ChangeCount, bool Succeeded);

    /// <summary>
    /// The change count is 1 or 2. TargetKey identifies the channel or mix, so that fades on the
    /// same target supersede each other.
    /// </summary>
    private abstract record FadeOperation(int ChangeCount)
    {
        public abstract string TargetKey { get; }

        public abstract Task<bool> ApplyInstantAsync(
            IWaveLinkCommands commands,
            CancellationToken cancellationToken);

        public abstract Task<bool> ApplyFadeAsync(
            IWaveLinkCommands commands,
            double duration,
            MuteFadeCurve easing,
            CancellationToken cancellationToken);

        /// <summary>
        /// At progress 0.5, Linear gives 0.5, EaseIn 0.25, EaseOut 0.75 and the default smoothstep
        /// 0.5. At 0.25 smoothstep gives 0.0625 × 2.5 = 0.15625. Every curve maps 0 to 0 and 1 to
        /// 1.
        /// </summary>
        protected static double Progress(double progress, MuteFadeCurve easing)
        {
            return easing switch
            {
                MuteFadeCurve.Linear => progress,
                MuteFadeCurve.EaseIn => progress * progress,
                MuteFadeCurve.EaseOut => 1.0 - (1.0 - progress) * (1.0 - progress),
                _ => progress * progress * (3.0 - 2.0 * progress)
            };
        }

        protected static async Task<bool> FadeAsync(
            double from,
            double to,
            double duration,
            MuteFadeCurve easing,
            Func<double, CancellationToken, Task<bool>> setLevel,
            CancellationToken cancellationToken)
        {
            // One step per 50 ms, with at least one step. A 1.0 s fade takes 20 steps; a 0.12 s
            // fade takes ceil(2.4) = 3 steps, 40 ms apart. Step 1 already moves away from the
            // start level, and the last step sends exactly the target.
            var steps = Math.Max(1, (int)Math.Ceiling(duration / 0.05));
            for (var step = 1; step <= steps; step++)
            {
                // Checked before each command, so a superseded fade sends no further levels.
                // Task.Delay also throws on the same token.
                cancellationToken.ThrowIfCancellationRequested();
                var progress = (double)step / steps;
                var level = from + (to - from) * Progress(progress, easing);
                // A failed command ends the fade at once and reports failure; the remaining steps
                // are not sent.
                if (!await setLevel(level, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }

                // No delay follows the last step, so the fade ends as soon as the target level is
                // sent.
                if (step < steps)
                {
                    await Task.Delay(TimeSpan.FromSeconds(duration / steps), cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            return true;
        }
    }

    private sealed record ChannelFadeOperation(
        string ChannelId,
        double CurrentLevel,
        double TargetLevel,
        bool CurrentMuted,
        bool TargetMuted,
        int Changes) : FadeOperation(Changes)
    {
        /// <summary>
        /// The prefix keeps channel keys apart from mix keys.
        /// </summary>
        public override string TargetKey => $"channel:{ChannelId}";

        public override Task<bool> ApplyInstantAsync(
            IWaveLinkCommands commands,
            CancellationToken cancellationToken)
        {
            // One command sets both the final level and the mute state.
            return commands.SetChannelAsync(ChannelId, TargetLevel, TargetMuted, cancellationToken);
        }

        public override async Task<bool> ApplyFadeAsync(
            IWaveLinkCommands commands,
            double duration,
            MuteFadeCurve easing,
            CancellationToken cancellationToken)
        {
            // When the mute state is unchanged, a muted channel gets its level in one command and
            // an unmuted one fades. Both pass null for the mute value.
            if (CurrentMuted == TargetMuted)
            {
                return CurrentMuted
                    ? await commands.SetChannelAsync(ChannelId, TargetLevel, null, cancellationToken)
                        .ConfigureAwait(false)
                    : await FadeAsync(
                            CurrentLevel,
                            TargetLevel,
                            duration,
                            easing,
                            (level, token) => commands.SetChannelAsync(ChannelId, level, null, token),
                            cancellationToken)
                        .ConfigureAwait(false);
            }

            // Muting fades down to 0, then one command sets the preset level together with the
            // mute, so the channel ends muted at the stored level. A level already at or below
            // 0.001 skips the fade.
            if (TargetMuted)
            {
                var fadedOut = CurrentLevel <= 0.001 || await FadeAsync(
                        CurrentLevel,
                        0.0,
                        duration,
                        easing,
                        (level, token) => commands.SetChannelAsync(ChannelId, level, null, token),
                        cancellationToken)
                    .ConfigureAwait(false);
                return fadedOut && await commands.SetChannelAsync(
                        ChannelId,
                        TargetLevel,
                        isMuted: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Unmuting first sets level 0 and unmuted, then fades up from 0. A target at or below
            // 0.001 needs no fade after that.
            if (!await commands.SetChannelAsync(ChannelId, 0.0, false, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            return TargetLevel <= 0.001 || await FadeAsync(
                    0.0,
                    TargetLevel,
                    duration,
                    easing,
                    (level, token) => commands.SetChannelAsync(ChannelId, level, null, token),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private sealed record MixFadeOperation(
        string ChannelId,
        string MixId,
        double CurrentLevel,
        double TargetLevel,
        bool CurrentMuted,
        bool TargetMuted,
        int Changes) : FadeOperation(Changes)
    {
        /// <summary>
        /// Mix keys include the channel id, since mix ids are matched within one channel.
        /// </summary>
        public override string TargetKey => $"mix:{ChannelId}/{MixId}";

        public override Task<bool> ApplyInstantAsync(
            IWaveLinkCommands commands,
            CancellationToken cancellationToken)
        {
            return commands.SetMixAsync(
                ChannelId,
                MixId,
                TargetLevel,
                TargetMuted,
                cancellationToken);
        }

        public override async Task<bool> ApplyFadeAsync(
            IWaveLinkCommands commands,
            double duration,
            MuteFadeCurve easing,
            CancellationToken cancellationToken)
        {
            // Follows the same three cases as the channel operation, using SetMixAsync with the
            // channel and mix ids.
            if (CurrentMuted == TargetMuted)
            {
                return CurrentMuted
                    ? await commands.SetMixAsync(
                            ChannelId,
                            MixId,
                            TargetLevel,
                            null,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await FadeAsync(
                            CurrentLevel,
                            TargetLevel,
                            duration,
                            easing,
                            (level, token) => commands.SetMixAsync(
                                ChannelId,
                                MixId,
                                level,
                                null,
                                token),
                            cancellationToken)
                        .ConfigureAwait(false);
            }

            if (TargetMuted)
            {
                // Fades the mix down before the muting command, unless it is already at or below
                // 0.001.
                var fadedOut = CurrentLevel <= 0.001 || await FadeAsync(
                        CurrentLevel,
                        0.0,
                        duration,
                        easing,
                        (level, token) => commands.SetMixAsync(
                            ChannelId,
                            MixId,
                            level,
                            null,
                            token),
                        cancellationToken)
                    .ConfigureAwait(false);
                return fadedOut && await commands.SetMixAsync(
                        ChannelId,
                        MixId,
                        TargetLevel,
                        isMuted: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The mix is unmuted at level 0 before fading up; if that command fails, no fade is
            // attempted.
            if (!await commands.SetMixAsync(
                    ChannelId,
                    MixId,
                    0.0,
                    false,
                    cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            return TargetLevel <= 0.001 || await FadeAsync(
                    0.0,
                    TargetLevel,
                    duration,
                    easing,
                    (level, token) => commands.SetMixAsync(
                        ChannelId,
                        MixId,
                        level,
                        null,
                        token),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
