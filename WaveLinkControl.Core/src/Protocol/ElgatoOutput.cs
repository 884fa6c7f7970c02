namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Represents a Wave Link output audio device.
/// </summary>
public sealed record ElgatoOutputDevice
{
    /// <summary>
    /// Gets the output audio device id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the output audio device name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the output audio device type.
    /// </summary>
    public string? DeviceType { get; init; }

    /// <summary>
    /// Gets the device outputs.
    /// </summary>
    public IReadOnlyList<ElgatoOutput> Outputs { get; init; } = Array.Empty<ElgatoOutput>();
}

/// <summary>
/// Represents a Wave Link output channel.
/// </summary>
public sealed record ElgatoOutput
{
    /// <summary>
    /// Gets the output id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the output name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets a value indicating whether the output is muted.
    /// </summary>
    public bool? IsMuted { get; init; }

    /// <summary>
    /// Gets the output volume.
    /// </summary>
    public double? Level { get; init; }

    /// <summary>
    /// Gets the associated mix id.
    /// </summary>
    public string? MixId { get; init; }
}

/// <summary>
/// Represents the selected main Wave Link output device.
/// </summary>
public sealed record ElgatoMainOutputDevice
{
    /// <summary>
    /// Gets the output device id.
    /// </summary>
    public string? OutputDeviceId { get; init; }

    /// <summary>
    /// Gets the output id on the device.
    /// </summary>
    public string? OutputId { get; init; }
}
