using System.Text.Json.Serialization;

namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Represents a current audio level snapshot for a Wave Link channel or mix.
/// </summary>
public sealed record ChannelLevelMeterSnapshot
{
    /// <summary>
    /// Gets the channel or mix id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the left-channel level percentage from 0 to 100.
    /// </summary>
    public double LevelLeftPercentage { get; init; }

    /// <summary>
    /// Gets the right-channel level percentage from 0 to 100.
    /// </summary>
    public double LevelRightPercentage { get; init; }

    /// <summary>
    /// Gets the peak of both level meters.
    /// </summary>
    [JsonIgnore]
    public double PeakLevel => Math.Max(LevelLeftPercentage, LevelRightPercentage);
}
