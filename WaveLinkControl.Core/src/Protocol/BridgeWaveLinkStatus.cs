/*
 * Three Wave Link connection states as reported through the bridge protocol.
 */
namespace WaveLinkControl.Core.Protocol;

public enum BridgeWaveLinkStatus
{
    Connecting,
    Connected,
    Disconnected
}
