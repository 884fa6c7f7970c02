/*
 * Counts how Wave Link identity observations line up with local process evidence and returns only
 * tallies. Observations are filtered, deduplicated by ordinal Id, and split into all, assigned and
 * focused groups. Each group's Id is compared with its Name at three levels of strictness. Process
 * fields become case-insensitive sets, and each Id is looked up in them, including Ids that decode
 * from Base64 to a path in UTF-8 or UTF-16.
 */
using System.Text;

namespace WaveLinkControl.Core.Bridge;

/// <summary>
/// Compares observed Wave Link identity candidates with transient Windows process
/// evidence without retaining, logging, or returning local paths.
/// </summary>
public static class ApplicationIdentityCorrelation
{
    public static ApplicationIdentityCounts Compare(
        IEnumerable<ObservedApplicationIdentity> observations,
        IEnumerable<LocalProcessIdentity> processes)
    {
        // Entries with a blank Id or Name, an Id over 4096 characters or a Name over 256 are
        // dropped before any grouping, so they count nowhere.
        var observed = observations
            .Where(x => !string.IsNullOrWhiteSpace(x.Id)
                && x.Id.Length <= 4096
                && !string.IsNullOrWhiteSpace(x.Name)
                && x.Name.Length <= 256)
            .ToArray();
        // Only the first observation per Id is kept, so a later duplicate with a different Name is
        // ignored; Ids differing only in case stay separate.
        var idCandidates = observed.GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
        // The flag is filtered before grouping, so an Id whose first entry lacks Assigned still
        // counts if a later entry has it.
        var assigned = observed.Where(x => x.Assigned)
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
        var focus = observed.Where(x => x.Focus)
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToArray();
        // Materialized once because the sequence is enumerated several times below.
        var process = processes.ToArray();
        var paths = Set(process.Select(x => x.ExecutablePath));
        var filenames = Set(process.Select(x => x.ExecutableName));
        var stems = Set(process.Select(x => x.ExecutableStem));
        var aumids = Set(process.Select(x => x.ApplicationUserModelId));
        var descriptions = Set(process.Select(x => x.FileDescription));
        var products = Set(process.Select(x => x.ProductName));
        // Both encodings throw on invalid bytes, and DecodeEqualsPath turns that into a non-match
        // instead of comparing replacement characters; the UTF-16 one is little-endian without a
        // byte order mark.
        var utf8 = new UTF8Encoding(false, true);
        var utf16 = new UnicodeEncoding(false, false, true);
        return new ApplicationIdentityCounts(
            process.Length,
            process.Count(x => !string.IsNullOrWhiteSpace(x.ExecutablePath)),
            process.Count(x => !string.IsNullOrWhiteSpace(x.ApplicationUserModelId)),
            idCandidates.Length,
            idCandidates.Count(x => string.Equals(x.Id, x.Name, StringComparison.Ordinal)),
            idCandidates.Count(x => string.Equals(x.Id, x.Name, StringComparison.OrdinalIgnoreCase)),
            idCandidates.Count(NameNormalized),
            assigned.Length,
            assigned.Count(NameExact),
            assigned.Count(NameIgnoreCase),
            assigned.Count(NameNormalized),
            focus.Length,
            focus.Count(NameExact),
            focus.Count(NameIgnoreCase),
            focus.Count(NameNormalized),
            idCandidates.Count(x => paths.Contains(x.Id)),
            idCandidates.Count(x => filenames.Contains(x.Id)),
            idCandidates.Count(x => stems.Contains(x.Id)),
            idCandidates.Count(x => aumids.Contains(x.Id)),
            idCandidates.Count(x => descriptions.Contains(x.Id)),
            idCandidates.Count(x => products.Contains(x.Id)),
            idCandidates.Count(x => DecodeEqualsPath(x.Id, paths, utf8)),
            idCandidates.Count(x => DecodeEqualsPath(x.Id, paths, utf16)));
    }

    private static bool NameExact(ObservedApplicationIdentity value) =>
        string.Equals(value.Id, value.Name, StringComparison.Ordinal);

    private static bool NameIgnoreCase(ObservedApplicationIdentity value) =>
        string.Equals(value.Id, value.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: Id "wave-link" and Name "Wave Link" both normalize to "WAVELINK" and match, while
    /// an Id made only of punctuation normalizes to empty and never matches.
    /// </summary>
    private static bool NameNormalized(ObservedApplicationIdentity value)
    {
        var id = Normalize(value.Id);
        return id.Length > 0 && id == Normalize(value.Name);
    }

    /// <summary>
    /// Blank process fields are left out so they can never match, and lookups ignore case.
    /// </summary>
    private static HashSet<string> Set(IEnumerable<string> values) =>
        new(values.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

    private static string Normalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static bool DecodeEqualsPath(string id, HashSet<string> paths, Encoding encoding)
    {
        try
        {
            var bytes = Convert.FromBase64String(id);
            // Decoded data over 4096 bytes is rejected, and text that is not valid Base64 raises
            // FormatException.
            return bytes.Length <= 4096 && paths.Contains(encoding.GetString(bytes));
        }
        catch (FormatException)
        {
            return false;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
