using System.Buffers;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.State;

namespace WaveLinkControl.Core.WaveLink;

public enum WaveLinkConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>
/// Lifecycle of a protocol traffic capture; Failed and Completed both end a capture.
/// </summary>
public enum ProtocolCapturePhase
{
    Idle,
    Capturing,
    Completed,
    Failed
}
