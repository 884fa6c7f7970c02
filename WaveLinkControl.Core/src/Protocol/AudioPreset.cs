/*
 * Immutable preset snapshot: identity, timestamps, schema version and the saved settings of each
 * channel.
 */
namespace WaveLinkControl.Core.Protocol;

using System;
using System.Collections.Generic;

public sealed record AudioPreset(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int SchemaVersion,
    IReadOnlyList<AudioPresetChannel> Channels);
