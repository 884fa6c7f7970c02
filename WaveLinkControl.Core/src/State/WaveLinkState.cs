/*
 * State-side connection status and snapshot source enums, matching the protocol enums member for
 * member.
 */
namespace WaveLinkControl.Core.State;

public enum WaveLinkConnectionStatus
{
    Connecting,
    Connected,
    Disconnected
}

public enum BridgeSnapshotSource
{
    Live,
    Cached,
    None
}
