/*
 * Maintains a catalog of local applications that icons can come from, keyed by executable path,
 * and resolves an audio source's identifier and name to at most one catalog entry. AddOrMerge is
 * the only member that writes to the catalog: non-package entries fold into a matching package
 * entry, and entries sharing a key combine their aliases and names. FindMatch looks for a match by
 * exact alias, then exact display name, then a normalized name, and refuses to pick when more than
 * one executable path matches. Resolve runs FindMatch and extracts an icon only when the caller's
 * predicate approves the matched path.
 */
namespace WaveLinkControl.Core.Bridge;

public static class ApplicationIconLookup {
    /// <summary>
    /// Writes the merged entry into the catalog and returns it, so callers can use what is stored
    /// rather than their own input.
    /// </summary>
    public static LocalApplicationIconCandidate AddOrMerge(
        Dictionary<string, LocalApplicationIconCandidate> catalog,
        LocalApplicationIconCandidate candidate) {
        LocalApplicationIconCandidate? merged = null;
        // Package entries are never absorbed into another entry; only shell or other surface
        // entries can be merged into a package entry.
        if (!string.Equals(candidate.Source, "package", StringComparison.Ordinal)) {
            var packages = catalog.Values.Where(app => string.Equals(app.Source, "package", StringComparison.Ordinal)).ToArray();
            // A Microsoft Store package deliberately publishes the same
            // AUMID as a PRM alias while its identity changes from version
            // to version. Treat that exact alias as verified identity and
            // replace the surface-only candidate. Absent that join, a bare
            // executable display name stays conservative: merge only a
            // single unique package whose alias is exactly the same local
            // executable while publishing an equally clear display name.
            var exactPackage = packages.Where(app => candidate.Aliases.Any(alias => string.Equals("package:" + alias, app.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
                .Take(2)
                .ToArray();
            // Take(2) is enough to tell one match from several, and two matches are treated like
            // none, so an ambiguous alias never picks a package.
            if (exactPackage.Length == 1) {
                merged = exactPackage[0];
            } else if (exactPackage.Length == 0
                       && !candidate.Aliases.Any(alias => alias.Contains('!')
                           && !alias.Contains('\\') && !alias.Contains('/') && !alias.Contains(':'))) {
                // Reached only when no alias looks like an AUMID (contains '!' and no '\\', '/' or
                // ':'). Such a candidate then matches a package only through a shared alias that
                // LocalExecutablePathSyntax accepts on both sides.
                var executableMatches = packages
                    .Where(app => app.Aliases
                        .Where(LocalExecutablePathSyntax.IsAllowed)
                        .Intersect(candidate.Aliases.Where(LocalExecutablePathSyntax.IsAllowed), StringComparer.OrdinalIgnoreCase)
                        .Any())
                    .Take(2)
                    .ToArray();
                if (executableMatches.Length == 1) {
                    merged = executableMatches[0];
                }
            }
        }
        if (merged is not null) {
            // Any entry already stored under the candidate's own path is absorbed too, so its
            // aliases and names are not lost when that key is removed below.
            catalog.TryGetValue(candidate.ExecutablePath, out var fallback);
            var aliases = merged.Aliases.Concat(candidate.Aliases).Concat(fallback?.Aliases ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var displayNames = merged.AdditionalDisplayNames
                .Append(candidate.DisplayName)
                .Concat(candidate.AdditionalDisplayNames)
                .Concat(fallback is null ? [] : fallback.AdditionalDisplayNames.Append(fallback.DisplayName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The package keeps its own DisplayName and ExecutablePath. A FallbackExecutablePath
            // that is already set is kept, so the path of the first absorbed executable wins.
            var result = merged with {
                Aliases = aliases,
                AdditionalDisplayNames = displayNames,
                FallbackExecutablePath = merged.FallbackExecutablePath ?? candidate.ExecutablePath
            };
            // Removal comes first because the candidate's path and the package's key can differ.
            // Without it the surface entry would remain next to the merged package and could make
            // FindMatch ambiguous.
            catalog.Remove(candidate.ExecutablePath);
            catalog[merged.ExecutablePath] = result;
            return result;
        }
        // A "shell" source on the existing entry is kept even when the newer candidate comes from
        // somewhere else.
        if (catalog.TryGetValue(candidate.ExecutablePath, out var existing)) {
            candidate = candidate with {
                Aliases = candidate.Aliases.Concat(existing.Aliases).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                AdditionalDisplayNames = candidate.AdditionalDisplayNames
                    .Concat(existing.AdditionalDisplayNames)
                    .Append(existing.DisplayName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Source = string.Equals(existing.Source, "shell", StringComparison.Ordinal) ? "shell" : candidate.Source,
                FallbackExecutablePath = candidate.FallbackExecutablePath ?? existing.FallbackExecutablePath
            };
        }
        catalog[candidate.ExecutablePath] = candidate;
        return candidate;
    }

    public static ApplicationIconMatch FindMatch(string id, string name, IReadOnlyList<LocalApplicationIconCandidate> catalog) {
        var idClass = ClassifyIdentifier(id);
        // Input that fails these checks yields "invalidInput" but still reports the identifier
        // class, so callers can tell why it was rejected.
        if (idClass is "empty" or "unsafe" || id.Length > 4096 || string.IsNullOrWhiteSpace(name) || name.Length > 256) {
            return new ApplicationIconMatch(null, "invalidInput", "none", idClass);
        }
        var matches = catalog.Where(app => app.Aliases.Any(alias => string.Equals(alias, id, StringComparison.OrdinalIgnoreCase))).ToArray();
        var strategy = "alias";
        // A later stage runs only when every earlier stage matched nothing. An alias hit therefore
        // stops the search, even if the name would also have matched a different entry.
        if (matches.Length == 0) {
            strategy = "displayName";
            matches = catalog.Where(app => DisplayNames(app).Any(display => string.Equals(display, name, StringComparison.OrdinalIgnoreCase))).ToArray();
        }
        if (matches.Length == 0) {
            var normalizedName = NormalizeDisplayName(name);
            if (normalizedName is not null) {
                strategy = "normalizedName";
                matches = catalog.Where(app => DisplayNames(app).Any(display => NormalizeDisplayName(display) == normalizedName)).ToArray();
            }
        }
        // Entries are grouped by path ignoring case, so two entries for the same executable count
        // as one candidate, while two different paths give "ambiguous".
        var candidates = matches.GroupBy(app => app.ExecutablePath, StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return candidates.Length switch {
            0 => new ApplicationIconMatch(null, "noCatalogMatch", "none", idClass) { Reason = catalog.Count == 0 ? "emptyCatalog" : "nameAbsent" },
            1 => new ApplicationIconMatch(candidates[0].First(), "matched", strategy, idClass),
            _ => new ApplicationIconMatch(null, "ambiguous", strategy, idClass) { Reason = "multipleCandidates" }
        };
    }

    /// <summary>
    /// Drops blank values, values over 256 characters and values containing control characters,
    /// then trims what is left and removes duplicates ignoring case.
    /// </summary>
    public static IReadOnlyList<string> LocalDisplayNames(params string?[] values) =>
        values.Where(value => !string.IsNullOrWhiteSpace(value) && value!.Length <= 256 && !value.Any(char.IsControl))
              .Select(value => value!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static LocalApplicationIconCandidate WithProcessDisplayNames(
        LocalApplicationIconCandidate candidate, LocalProcessIdentity process) {
        // Process names are added only when the process is a trusted local executable whose path
        // equals the candidate's path, ignoring case; otherwise the candidate is returned
        // unchanged.
        if (!process.IsTrustedLocalExecutable
            || !string.Equals(candidate.ExecutablePath, process.ExecutablePath, StringComparison.OrdinalIgnoreCase)) {
            return candidate;
        }

        return candidate with {
            AdditionalDisplayNames = LocalDisplayNames([
                .. candidate.AdditionalDisplayNames,
                process.FileDescription,
                process.ProductName,
                .. process.AudioSessionDisplayNames
            ])
        };
    }

    /// <summary>
    /// Rejects drive or scheme colons, NUL characters, wildcards, and empty, "." or ".." segments
    /// after '/' is turned into '\\'. "Assets/icon.png" passes, while "Assets//icon.png" fails on
    /// its empty segment.
    /// </summary>
    public static bool IsPackageRelativeFile(string? path) =>
        path is not null
        && path.Length is > 0 and <= 4096
        && !path.Contains(':') && !path.Contains('\0') && !path.Contains('*') && !path.Contains('?')
        && !path.Replace('/', '\\').Split('\\').Any(segment =>
            segment is "" or "." or ".." || segment.EndsWith(' ') || segment.EndsWith('.'));

    private static IEnumerable<string> DisplayNames(LocalApplicationIconCandidate candidate) =>
        candidate.AdditionalDisplayNames.Prepend(candidate.DisplayName);

    private static string? NormalizeDisplayName(string name) {
        // Names containing path characters are not normalized at all, so the normalized stage
        // never runs for them.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 256 || name.IndexOfAny(['\\', '/', ':', '\0']) >= 0) return null;
        var trimmed = name.Trim();
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[..^4];
        // "Wave-Link.exe" becomes "Wave-Link", then "WaveLink", then "WAVELINK". A result shorter
        // than three characters gives null, because such short keys would match too loosely.
        var result = new string([.. trimmed.Where(character => !char.IsWhiteSpace(character) && character is not '-' and not '_' and not '.' and not '™' and not '®')]).ToUpperInvariant();
        return result.Length >= 3 ? result : null;
    }

    public static string ClassifyIdentifier(string id) => string.IsNullOrWhiteSpace(id)
        ? "empty"
        : id.StartsWith(@"\\", StringComparison.Ordinal) || id.StartsWith("//", StringComparison.Ordinal) || id.Contains("://", StringComparison.Ordinal) || id.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? "unsafe"
            : LocalExecutablePathSyntax.IsAllowed(id)
                ? "localPath"
                : id.Contains('!') && id.Contains('_') && !id.Contains('\\') && !id.Contains('/') && !id.Contains(':')
                    ? "aumid"
                    : id.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !id.Contains('\\') && !id.Contains('/') && !id.Contains(':')
                        ? "executableName"
                        : "opaque";

    public static string? Resolve(
        string id,
        string name,
        IReadOnlyList<LocalApplicationIconCandidate> catalog,
        Func<string, bool> isAllowedExecutable,
        Func<string, string?> extractIcon) {
        var candidate = FindMatch(id, name, catalog).Candidate;
        // FindMatch's validation and ambiguity rules decide whether a candidate exists at all.
        // extractIcon is only called after isAllowedExecutable approves the path.
        return candidate is not null && isAllowedExecutable(candidate.ExecutablePath) ? extractIcon(candidate.ExecutablePath) : null;
    }
}
