/*
 * Flattens a Channel into an immutable snapshot for consumers. Channel and mix levels are
 * normalized to 0..1. Blank app icons fall back to an optional icon provider. Each effect is
 * tagged as belonging to its owning channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WaveLinkControl.Core.Bridge;

namespace WaveLinkControl.Core.Protocol;

public sealed record ChannelSnapshot(
    string Id,
    string Name,
    double Level,
    bool IsMuted,
    string? ImageData,
    string? Type,
    IReadOnlyList<ChannelAppSnapshot> Apps,
    IReadOnlyList<ChannelEffectSnapshot> Effects,
    IReadOnlyList<ChannelMixSnapshot> Mixes)
{
    /// <summary>
    /// Same as passing no provider, so an app with blank IconData ends up with null icon data.
    /// </summary>
    public static ChannelSnapshot FromChannel(Channel channel)
        => FromChannel(channel, icons: null);

    /// <summary>
    /// Copies each projected list into a new array. An app whose IconData is null or whitespace
    /// gets the provider's data, looked up by app id and name, or null without a provider; image
    /// data is null when the channel has no Image.
    /// </summary>
    public static ChannelSnapshot FromChannel(
        Channel channel,
        IApplicationIconProvider? icons)
    {
        return new ChannelSnapshot(
            Id: channel.Id,
            Name: channel.Name,
            Level: Normalize(channel.Level),
            IsMuted: channel.IsMuted,
            ImageData: channel.Image?.ImgData,
            Type: channel.Type,
            Apps: channel.Apps
                .Select(app => new ChannelAppSnapshot(
                    app.Id,
                    app.Name,
                    string.IsNullOrWhiteSpace(app.IconData)
                        ? icons?.GetIconData(app.Id, app.Name)
                        : app.IconData))
                .ToArray(),
            Effects: channel.Effects
                .Select(effect => new ChannelEffectSnapshot(
                    effect.Id,
                    effect.Name,
                    effect.IsEnabled,
                    "channel",
                    channel.Id))
                .ToArray(),
            Mixes: channel.Mixes
                .Select(mix => new ChannelMixSnapshot(
                    mix.Id,
                    mix.Name,
                    Normalize(mix.Level),
                    mix.IsMuted,
                    mix.Image?.Name))
                .ToArray());
    }

    /// <summary>
    /// A value above 1 is read as a percentage: 75 becomes 0.75 and 150 becomes 1.5, while 0.4 and
    /// exactly 1.0 pass through unchanged.
    /// </summary>
    private static double Normalize(double value)
        => value > 1.0 ? value / 100.0 : value;
}
