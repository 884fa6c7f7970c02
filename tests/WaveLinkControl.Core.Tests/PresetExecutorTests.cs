/*
 * Tests PresetExecutor against RecordingCommands, which serves a fixed snapshot and logs each
 * command as a string in call order. The tests check how a restore is counted as applied, skipped
 * or failed, which commands it sends and in what order, how fades into and out of mute are
 * stepped, and that superseding a running fade stops it.
 */
using System.Collections.Concurrent;
using WaveLinkControl.Core.Presets;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Tests;

/// <summary>Records every command; Result decides whether a command is accepted.</summary>
internal sealed class RecordingCommands(params Channel[] channels) : IWaveLinkCommands
{
    public ConcurrentQueue<string> Calls { get; } = new();
    public Func<string, bool> Result { get; set; } = _ => true;
    /// <summary>
    /// Only channels are given; the snapshot's other three lists are empty.
    /// </summary>
    public WaveLinkControlSnapshot GetSnapshot() => new(channels, [], [], []);
    /// <summary>
    /// The call is queued before Result is asked, so rejected commands are logged too; each returns
    /// an already completed task.
    /// </summary>
    private Task<bool> Record(string call) { Calls.Enqueue(call); return Task.FromResult(Result(call)); }
    /// <summary>
    /// level:0.### prints up to three decimals and nothing for null. A null bool also prints
    /// nothing, which leaves a trailing space, as in "channel music 0.4 ".
    /// </summary>
    public Task<bool> SetChannelAsync(string channelId, double? level = null, bool? isMuted = null, CancellationToken cancellationToken = default) => Record($"channel {channelId} {level:0.###} {isMuted}");
    public Task<bool> SetMixAsync(string channelId, string mixId, double? level = null, bool? isMuted = null, CancellationToken cancellationToken = default) => Record($"mix {channelId}/{mixId} {level:0.###} {isMuted}");
    public Task<bool> SetChannelEffectAsync(string channelId, string effectId, bool isEnabled, CancellationToken cancellationToken = default) => Record($"effect {channelId}/{effectId} {isEnabled}");
    public Task<bool> SetDspEffectAsync(string deviceId, string inputId, string effectId, bool isEnabled, CancellationToken cancellationToken = default) => Record($"dsp {deviceId}/{inputId}/{effectId} {isEnabled}");
    public Task<bool> SetEffectAsync(string deviceId, string inputId, string effectId, bool isEnabled, CancellationToken cancellationToken = default) => Record($"inputEffect {deviceId}/{inputId}/{effectId} {isEnabled}");
    public Task<bool> SetInputAsync(string deviceId, string inputId, bool? isMuted = null, double? gain = null, double? micPcMix = null, bool isPreview = false, CancellationToken cancellationToken = default) => Record($"input {deviceId}/{inputId} {isMuted} {gain} {micPcMix}");
    public Task<bool> SetOutputAsync(string deviceId, string outputId, bool? isMuted = null, double? level = null, bool isPreview = false, CancellationToken cancellationToken = default) => Record($"output {deviceId}/{outputId} {isMuted} {level}");
    public Task<bool> AddApplicationAsync(string channelId, string appId, string appName, CancellationToken cancellationToken = default) => Record($"add {channelId}/{appId}");
    public Task<bool> LaunchWaveLinkAsync(CancellationToken cancellationToken = default) => Record("launch");
}

public sealed class PresetExecutorTests
{
    /// <summary>
    /// The tests treat this 80 as equal to a preset level of 0.8: RejectedCommandCountsAsFailed
    /// skips 0.8 against it, and a fade from it passes 0.4. So it is read on a 0–100 scale.
    /// </summary>
    private static readonly Channel Music = new()
    {
        Id = "music", Name = "Music", Level = 80, IsMuted = false,
        Mixes = [new Mix { Id = "stream", Level = 0.5 }, new Mix { Id = "personal", Level = 1 }],
        Effects = [new Effect { Id = "eq", IsEnabled = false }],
    };

    /// <summary>
    /// Both timestamps are the current time and the schema version is 1.
    /// </summary>
    private static AudioPreset Preset(params AudioPresetChannel[] channels) =>
        new(Guid.NewGuid(), "p", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, channels);

    [Fact]
    public async Task InstantRestoreCountsSkipsAndChanges()
    {
        var commands = new RecordingCommands(Music);
        var preset = Preset(
            new AudioPresetChannel("music", "Music", 0.5, false,
                [new AudioPresetMix("stream", "Stream", 0.502, true), new AudioPresetMix("gone", "Gone", 1, false)],
                [new AudioPresetEffect("eq", "EQ", true, "", ""), new AudioPresetEffect("missing", "X", true, "", "")]),
            new AudioPresetChannel("unknown", "Unknown", 1, true, [new AudioPresetMix("stream", "Stream", 1, true)], []));

        var summary = await new PresetExecutor(commands).ApplyAsync(preset);

        // music: level changes, mute matches (1 skip); stream: level within tolerance (1 skip), mute
        // changes; missing mix 2 skips; eq applied; missing effect 1 skip; unknown channel 2 + 2.
        Assert.Equal(new AudioPresetRestoreSummary(Applied: 3, Skipped: 9, Failed: 0), summary);
        // Effects go first, then the channel, then the mix. The mix call carries 0.502 although
        // its level counted as a skip, because level and mute travel in one call.
        Assert.Equal(["effect music/eq True", "channel music 0.5 False", "mix music/stream 0.502 True"], commands.Calls);
    }

    [Fact]
    public async Task RejectedCommandCountsAsFailed()
    {
        var commands = new RecordingCommands(Music) { Result = call => !call.StartsWith("mix") };
        var summary = await new PresetExecutor(commands).ApplyAsync(
            Preset(new AudioPresetChannel("music", "Music", 0.8, true, [new AudioPresetMix("stream", "S", 0.9, true)], [])));
        // 0.8 matches 80, so the level is skipped. The channel mute is accepted and counts as
        // applied. The mix call with level and mute is rejected, which fails both.
        Assert.Equal(new AudioPresetRestoreSummary(Applied: 1, Skipped: 1, Failed: 2), summary);
    }

    [Fact]
    public async Task FadeToMuteFadesOutThenMutesWithTheTargetLevel()
    {
        var commands = new RecordingCommands(Music);
        var summary = await new PresetExecutor(commands).ApplyAsync(
            Preset(new AudioPresetChannel("music", "Music", 0.3, true, [], [])), fadeDuration: 0.1, MuteFadeCurve.Linear);

        Assert.Equal(new AudioPresetRestoreSummary(Applied: 2), summary);
        // With 0.1 s and a linear curve, the level steps from 0.8 to 0.4 then 0. One last call
        // mutes and sets the target 0.3, and the whole change counts as two applied.
        Assert.Equal(["channel music 0.4 ", "channel music 0 ", "channel music 0.3 True"], commands.Calls);
    }

    [Fact]
    public async Task FadeFromMuteUnmutesAtZeroThenFadesUp()
    {
        var muted = Music with { IsMuted = true, Level = 0.2 };
        var commands = new RecordingCommands(muted);
        await new PresetExecutor(commands).ApplyAsync(
            Preset(new AudioPresetChannel("music", "Music", 0.6, false, [], [])), fadeDuration: 0.1, MuteFadeCurve.Linear);
        // Starting muted at 0.2, the first call unmutes at 0, then the level rises linearly
        // through 0.3 to 0.6.
        Assert.Equal(["channel music 0 False", "channel music 0.3 ", "channel music 0.6 "], commands.Calls);
    }

    [Fact]
    public async Task SupersedingAFadeStopsItAndReportsItsChangesAsFailed()
    {
        var commands = new RecordingCommands(Music);
        var executor = new PresetExecutor(commands);
        // A 2-second fade to 0 from Music's level. The mute already matches and is skipped.
        var fade = executor.ApplyAsync(Preset(new AudioPresetChannel("music", "Music", 0, false, [], [])), fadeDuration: 2);
        await Task.Delay(200);
        // Fades are keyed like channel:music or mix:music/stream. Superseding a key that isn't
        // fading leaves this fade running.
        executor.SupersedeFade("mix:music/stream");
        Assert.False(fade.IsCompleted);
        executor.SupersedeFade("channel:music");

        var summary = await fade.WaitAsync(TimeSpan.FromSeconds(1));
        // The stopped level change is reported as failed. The number of steps sent in the first
        // 200 ms is only loosely bounded.
        Assert.Equal(new AudioPresetRestoreSummary(Applied: 0, Skipped: 1, Failed: 1), summary);
        Assert.InRange(commands.Calls.Count, 1, 10);
    }
}
