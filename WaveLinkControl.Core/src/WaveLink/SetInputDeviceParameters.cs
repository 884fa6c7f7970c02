/*
 * Records for a request that changes inputs of one device; each input has an Id, and its mute,
 * gain, mic/PC mix and effect lists are optional and default to null.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

public sealed record SetInputDeviceParameters(string Id, IReadOnlyList<SetInputDeviceInput> Inputs);

public sealed record SetInputDeviceInput(
    string Id,
    bool? IsMuted = null,
    SetInputDeviceGain? Gain = null,
    SetInputDeviceMicPCMix? MicPcMix = null,
    IReadOnlyList<SetInputDeviceEffect>? Effects = null,
    IReadOnlyList<SetInputDeviceEffect>? DspEffects = null);

public sealed record SetInputDeviceGain(double Value);

public sealed record SetInputDeviceMicPCMix(double Value);

/// <summary>
/// Shared by the Effects and DspEffects lists, pairing an effect Id with its enabled state.
/// </summary>
public sealed record SetInputDeviceEffect(string Id, bool IsEnabled);
