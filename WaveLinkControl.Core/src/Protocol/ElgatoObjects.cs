/*
 * Records for a level with optional minimum and maximum bounds, and a mic/PC mix value with an
 * optional inversion flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaveLinkControl.Core.Protocol;

public sealed record ElgatoLevelRange
{
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double Value { get; init; }
}

public sealed record ElgatoMicPCMix
{
    public double Value { get; init; }
    public bool? IsInverted { get; init; }
}
