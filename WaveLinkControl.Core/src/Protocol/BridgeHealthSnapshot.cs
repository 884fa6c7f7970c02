/*
 * Immutable record reporting bridge health: whether the bridge advertises, Wave Link status,
 * snapshot source, live, cached and client counts, and three optional timestamps.
 */
namespace WaveLinkControl.Core.Protocol;

public sealed record BridgeHealthSnapshot(
    bool BridgeIsAdvertising,
    BridgeWaveLinkStatus WaveLinkStatus,
    BridgeSnapshotSource SnapshotSource,
    int LiveChannelCount,
    int CachedChannelCount,
    int ConnectedClientCount,
    DateTimeOffset? LastBridgeUpdateAt,
    DateTimeOffset? LastLiveWaveLinkSnapshotAt,
    DateTimeOffset? LastWaveLinkRetryAt);
