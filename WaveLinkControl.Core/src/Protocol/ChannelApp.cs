namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Represents an application assigned to a Wave Link application channel.
/// </summary>
public sealed record ChannelApp
{
    /// <summary>
    /// Gets the application channel id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the application name.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Gets the application icon data.
    /// </summary>
    public string? IconData { get; init; }
}
