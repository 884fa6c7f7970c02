/*
 * Nested records for an output-device change request: a payload of device Id and outputs, each
 * with optional mute and level.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

public sealed record SetOutputDeviceParameters(SetOutputDevicePayload OutputDevice);

public sealed record SetOutputDevicePayload(string Id, IReadOnlyList<SetOutputDeviceOutput> Outputs);

public sealed record SetOutputDeviceOutput(
    string Id,
    bool? IsMuted = null,
    double? Level = null);
