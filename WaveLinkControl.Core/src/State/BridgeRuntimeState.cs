/*
 * Immutable record that WaveLinkStateStore.GetRuntimeState fills from its fields under its lock,
 * stamping UpdatedAt with the current UTC time.
 */
namespace WaveLinkControl.Core.State;

public sealed record BridgeRuntimeState(
    WaveLinkConnectionStatus WaveLinkStatus,
    BridgeSnapshotSource SnapshotSource,
    int LiveChannelCount,
    int CachedChannelCount,
    DateTimeOffset? LastLiveWaveLinkSnapshotAt,
    DateTimeOffset? LastWaveLinkRetryAt,
    DateTimeOffset UpdatedAt);
