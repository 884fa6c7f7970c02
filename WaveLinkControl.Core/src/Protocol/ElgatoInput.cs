namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Represents a Wave Link input audio device.
/// </summary>
public sealed record ElgatoInputDevice
{
    /// <summary>
    /// Gets the input audio device id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the input audio device name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the input audio device type.
    /// </summary>
    public string? DeviceType { get; init; }

    /// <summary>
    /// Gets the device inputs.
    /// </summary>
    public IReadOnlyList<ElgatoInput> Inputs { get; init; } = Array.Empty<ElgatoInput>();
}

/// <summary>
/// Represents a Wave Link input channel.
/// </summary>
public sealed record ElgatoInput
{
    /// <summary>
    /// Gets the input id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the input name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets a value indicating whether the input is muted.
    /// </summary>
    public bool? IsMuted { get; init; }

    /// <summary>
    /// Gets the physical input gain range.
    /// </summary>
    public ElgatoLevelRange? Gain { get; init; }

    /// <summary>
    /// Gets the microphone personal-computer mix settings.
    /// </summary>
    public ElgatoMicPCMix? MicPcMix { get; init; }

    /// <summary>
    /// Gets the physical input effects.
    /// </summary>
    public IReadOnlyList<Effect> Effects { get; init; } = Array.Empty<Effect>();

    /// <summary>
    /// Gets the virtual input DSP effects.
    /// </summary>
    public IReadOnlyList<Effect> DspEffects { get; init; } = Array.Empty<Effect>();
}
