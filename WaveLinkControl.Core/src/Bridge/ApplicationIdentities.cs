namespace WaveLinkControl.Core.Bridge;

using System.Collections.Generic;

/// <summary>Identity of one local process instance.</summary>
public sealed record LocalProcessIdentity(
    string? ExecutablePath,
    string? ExecutableName,
    string? ExecutableStem,
    string? ApplicationUserModelId,
    string? FileDescription,
    string? ProductName,
    int ProcessId = 0,
    long StartTimeUtcTicks = 0)
{
    /// <summary>
    /// Defaults to an empty list, so consumers need not handle null.
    /// </summary>
    public IReadOnlyList<string> AudioSessionDisplayNames { get; init; } = [];
    /// <summary>
    /// Set by whoever builds the record; nothing in this record checks it against the path.
    /// </summary>
    public bool IsTrustedLocalExecutable { get; init; }
}

/// <summary>
/// Snapshot identity of an observed application. Nullable identifiers
/// are deliberate.
/// </summary>
public sealed record ObservedApplicationIdentity(
    string? Id,
    string? Name,
    bool Assigned = false,
    bool Focus = false);
