namespace WaveLinkControl.Core.Bridge;

/// <summary>
/// One named application with the distinct (process id, start time) pairs of every process that
/// resolved to that name.
/// </summary>
public sealed record RunningApplicationCandidate(string Name, IReadOnlyList<(int ProcessId, long StartTimeUtcTicks)> Processes);

/// <summary>
/// One running process as the builder sees it: its executable, the names its file reports and the
/// (process id, start time) pair that tells this instance apart from a later one.
/// </summary>
public sealed record RunningApplicationMetadata(string ExecutablePath, string? FileDescription, string? ProductName, int ProcessId, long StartTimeUtcTicks);

/// <summary>
/// One installed application: Provenance is the executable path, package app id or shortcut path
/// that Source ("executable", "package" or "steamShortcut") names.
/// </summary>
public sealed record InstalledApplicationMetadata(string Name, string Provenance, string Source);

public static class RunningApplicationCandidateBuilder
{
    /// <summary>
    /// Names compare case-insensitively; a name whose processes come from more than one executable
    /// path is dropped rather than guessed, and at most 256 entries are returned in name order.
    /// </summary>
    public static IReadOnlyList<RunningApplicationCandidate> Build(IEnumerable<RunningApplicationMetadata> input) =>
        [.. input.Where(x => x.ProcessId > 0 && x.StartTimeUtcTicks > 0 && !string.IsNullOrWhiteSpace(x.ExecutablePath))
            .Select(x => (x, Name: string.IsNullOrWhiteSpace(x.FileDescription) ? ValidName(Path.GetFileNameWithoutExtension(x.ExecutablePath.Replace('\\', '/'))) : ValidName(x.FileDescription)))
            .Where(x => x.Name is not null)
            .GroupBy(x => x.Name!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.x.ExecutablePath).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() == 1)
            .Select(g => new RunningApplicationCandidate(g.First().Name!, [.. g.Select(x => (x.x.ProcessId, x.x.StartTimeUtcTicks)).Distinct()]))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(256)];

    internal static string? ValidName(string? name)
    {
        name = name?.Trim();
        // Null, blank, over 256 characters or containing control characters all yield null.
        return !string.IsNullOrWhiteSpace(name) && name.Length <= 256 && !name.Any(char.IsControl) ? name : null;
    }
}

public static class InstalledApplicationCandidateBuilder
{
    public static bool IsCandidateName(string? name) => RunningApplicationCandidateBuilder.ValidName(name) is not null;

    /// <summary>
    /// Only steam://rungameid/ followed by a Steam game id of 1 to 20 ASCII digits.
    /// </summary>
    public static bool IsSteamGameUrl(string? url)
    {
        if (url is null || !url.StartsWith("steam://rungameid/", StringComparison.OrdinalIgnoreCase)) return false;
        string appId = url["steam://rungameid/".Length..];
        return appId.Length is >= 1 and <= 20 && appId.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Same rules as the running builder: names compare case-insensitively, a name claimed by more
    /// than one provenance is dropped rather than guessed, and at most 256 entries are returned in
    /// name order.
    /// </summary>
    public static IReadOnlyList<InstalledApplicationMetadata> Build(IEnumerable<InstalledApplicationMetadata> input) =>
        [.. input.Where(x => !string.IsNullOrWhiteSpace(x.Provenance))
            .Select(x => x with { Name = RunningApplicationCandidateBuilder.ValidName(x.Name)! })
            .Where(x => x.Name is not null)
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.Provenance).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() == 1)
            .Select(g => g.First())
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(256)];
}

public static class ShortcutIconMetadata
{
    public const int MaximumTextLength = 32_768;

    public static string? ParseInternetShortcut(string? text)
    {
        if (text is null || text.Length > MaximumTextLength || text.Contains('\0')) return null;
        bool section = false; string? icon = null; string? index = null; string? url = null;
        // Splitting on '\n' and trimming also drops a trailing '\r' from CRLF files.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
            {
                section = line.Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!section || line.StartsWith(';')) continue;
            int separator = line.IndexOf('='); if (separator < 0) continue;
            string key = line[..separator].Trim(); string value = line[(separator + 1)..].Trim();
            // A repeated URL, IconFile or IconIndex key rejects the whole file instead of picking
            // one.
            if (key.Equals("URL", StringComparison.OrdinalIgnoreCase) && url is not null) return null;
            if (key.Equals("URL", StringComparison.OrdinalIgnoreCase)) url = value;
            else if (key.Equals("IconFile", StringComparison.OrdinalIgnoreCase) && icon is not null) return null;
            else if (key.Equals("IconFile", StringComparison.OrdinalIgnoreCase)) icon = value;
            else if (key.Equals("IconIndex", StringComparison.OrdinalIgnoreCase) && index is not null) return null;
            else if (key.Equals("IconIndex", StringComparison.OrdinalIgnoreCase)) index = value;
        }
        // Only a Steam game URL with no icon index or index "0" is accepted.
        if (!InstalledApplicationCandidateBuilder.IsSteamGameUrl(url) || (index is not null && index != "0")) return null;
        return ParseIconLocation(icon, false);
    }

    public static string? ParseIconLocation(string? location, bool hasIndex)
    {
        if (string.IsNullOrWhiteSpace(location) || location.Length > 4096 || location.Any(char.IsControl)) return null;
        string path = location.Trim();
        if (hasIndex)
        {
            int comma = path.LastIndexOf(',');
            if (comma < 0 || path[(comma + 1)..].Trim() != "0") return null;
            path = path[..comma].Trim();
        }
        if (path.Length >= 2 && path[0] == '"' && path[^1] == '"') path = path[1..^1];
        // Requires an absolute drive path such as "C:\a\b.ico"; eight characters is the shortest
        // with a file name and extension.
        if (path.Length < 8 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return null;
        // Rejects stream colons, wildcards, environment variables and empty, dot or trailing-space
        // segments.
        if (path.IndexOf(':', 2) >= 0 || path.Contains('/') || path.IndexOfAny(['*', '?', '"', '%']) >= 0 || path.Split('\\').Any(s => s is "" or "." or ".." || s.EndsWith(' ') || s.EndsWith('.'))) return null;
        return path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }
}
