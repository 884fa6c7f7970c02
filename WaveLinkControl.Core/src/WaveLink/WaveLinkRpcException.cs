/*
 * Exception carrying a WaveLinkRpcError, taking its message from that error's Message.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

public sealed class WaveLinkRpcException(WaveLinkRpcError error) : Exception(error.Message)
{
    public WaveLinkRpcError Error { get; } = error;
}
