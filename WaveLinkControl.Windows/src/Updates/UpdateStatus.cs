namespace WaveLinkControl.Windows.Updates;

/// <summary>Describes the outcome of an update check or download.</summary>
internal sealed record UpdateStatus(UpdateResult Result, string? Version = null, string? Notes = null);
