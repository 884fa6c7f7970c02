/*
 * Immutable records describe a local executable that may supply an application's icon, a match
 * linking such a candidate to outcome, match source and identifier class labels, and a resolution
 * carrying icon data with those same labels.
 */
using System.Security.Cryptography;

namespace WaveLinkControl.Core.Bridge;

public sealed record LocalApplicationIconCandidate(
    string ExecutablePath,
    string DisplayName,
    IReadOnlyList<string> Aliases)
{
    public IReadOnlyList<string> AdditionalDisplayNames { get; init; } = [];
    /// <summary>
    /// Defaults to "executable" when no init initializer sets another source.
    /// </summary>
    public string Source { get; init; } = "executable";
    public string? FallbackExecutablePath { get; init; }
}

public sealed record ApplicationIconMatch(
    LocalApplicationIconCandidate Candidate,
    string Outcome,
    string MatchSource,
    string IdentifierClass)
{
    /// <summary>
    /// Reason defaults to "none" unless an init initializer sets it.
    /// </summary>
    public string Reason { get; init; } = "none";
}

public sealed record ApplicationIconResolution(
    string? IconData,
    string Outcome,
    string MatchSource,
    string IdentifierClass)
{
    public string Reason { get; init; } = "none";
}
