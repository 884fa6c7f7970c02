/*
 * Immutable status snapshots: HostStatus holds Wave Link, bridge and discovery state stamped with
 * UpdatedAt, and ProtocolDiagnosticsStatus holds protocol counts.
 */
namespace WaveLinkControl.Windows.Hosting;

public sealed record HostStatus(
    bool IsWaveLinkRunning,
    bool IsWaveLinkConnected,
    bool IsBridgeRunning,
    bool IsAdvertising,
    int PersistentClientCount,
    ushort? BridgePort,
    string Detail,
    DateTimeOffset UpdatedAt);

/// <summary>
/// WaveLinkVersion defaults to null, so callers may leave it out.
/// </summary>
public sealed record ProtocolDiagnosticsStatus(
    int ChannelCount,
    int MixCatalogCount,
    int UnresolvedMixNameCount,
    int ChannelEffectCount,
    int InputSoftwareEffectCount,
    int InputDspEffectCount,
    int InputDeviceCount,
    int OutputDeviceCount,
    int ApplicationCount,
    int AssignedApplicationCount,
    int ApplicationsWithIcons,
    string? WaveLinkVersion = null);
