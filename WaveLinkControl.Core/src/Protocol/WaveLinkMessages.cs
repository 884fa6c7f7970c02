/*
 * Records modelling a JSON-RPC 2.0 message: an optional numeric id and method name, plus an
 * optional result and error. The result carries whichever channels, mixes, devices, id, mute flag
 * or level a reply includes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaveLinkControl.Core.Protocol;

public sealed record WaveLinkRpcResult
{
    public IReadOnlyList<Channel>? Channels { get; init; }
    public IReadOnlyList<Mix>? Mixes { get; init; }
    public IReadOnlyList<ElgatoInputDevice>? InputDevices { get; init; }
    public IReadOnlyList<ElgatoOutputDevice>? OutputDevices { get; init; }
    public ElgatoMainOutputDevice? MainOutput { get; init; }
    public string? Id { get; init; }
    public bool? IsMuted { get; init; }
    public double? Level { get; init; }
}

public sealed record WaveLinkRpcError
{
    public int Code { get; init; }
    public string Message { get; init; } = "";
}

public sealed record WaveLinkRpcMessage
{
    /// <summary>
    /// Defaults to "2.0" so messages built in code carry the protocol version without setting it.
    /// </summary>
    public string Jsonrpc { get; init; } = "2.0";
    public int? Id { get; init; }
    public string? Method { get; init; }
    public WaveLinkRpcResult? Result { get; init; }
    public WaveLinkRpcError? Error { get; init; }
}
