/*
 * Turns raw release-note text into either one display string or a list of typed blocks. Format
 * trims the text, caps its length and normalises line endings. Parse runs Format first, then
 * classifies each non-blank line as a bullet, heading or paragraph. Before any block has been
 * added, it also drops a top heading that repeats the given version and turns a "Released
 * yyyy-MM-dd" line into a date in the current culture's format.
 */
namespace WaveLinkControl.Windows.Updates;

internal sealed record NoteDocument(string? Date, IReadOnlyList<NoteBlock> Blocks);

internal sealed record NoteBlock(NoteKind Kind, string Text);


internal static class ReleaseNotesText
{
    internal static string Format(string? notes)
    {
        // Null, empty or whitespace-only notes become a fixed placeholder sentence, so callers
        // never get empty text.
        if (string.IsNullOrWhiteSpace(notes)) return "Release notes are not available for this version.";
        var text = notes.Trim();
        // The cut happens after trimming: 20,000 characters keep the first 16,000, followed by a
        // blank line and a truncation notice.
        if (text.Length > 16_000) text = text[..16_000] + "\n\nRelease notes truncated.";
        // CRLF is replaced first so it does not turn into two newlines. Lone CRs follow, and then
        // every LF becomes Environment.NewLine.
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
    }

    private static bool SameVersion(string heading, string version)
    {
        // A null version leaves right null, and neither comparison can then succeed. For example,
        // "v1.2" and "1.2.0" match because the missing build part (-1) is raised to 0 by Math.Max.
        var left = heading.Trim().TrimStart('v'); var right = version?.Trim().TrimStart('v');
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
        return Version.TryParse(left, out var a) && Version.TryParse(right, out var b) &&
            a.Major == b.Major && a.Minor == b.Minor && Math.Max(0, a.Build) == Math.Max(0, b.Build) &&
            Math.Max(0, a.Revision) == Math.Max(0, b.Revision);
    }

    internal static NoteDocument Parse(string? notes, string version)
    {
        // Format emits Environment.NewLine, so CRLF is folded back to LF before splitting into
        // lines.
        var lines = Format(notes).Replace("\r\n", "\n").Split('\n');
        var blocks = new List<NoteBlock>();
        string? date = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // This holds only while no block exists. A heading after the date line is still
            // skipped, because the date adds no block.
            if (blocks.Count == 0 && line.StartsWith("# ") && SameVersion(line[2..].Trim(), version)) continue;
            // The index 9 is the length of "Released ". A line whose date does not parse, or a
            // second "Released" line, falls through and becomes a paragraph.
            if (blocks.Count == 0 && date is null && line.StartsWith("Released ", StringComparison.OrdinalIgnoreCase) &&
                DateOnly.TryParseExact(line[9..].Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                date = parsed.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
            }
            else if (line.StartsWith("- ") || line.StartsWith("* ")) blocks.Add(new NoteBlock(NoteKind.Bullet, line[2..].Trim()));
            else if (line.StartsWith("# ") || line.StartsWith("## ") || line.StartsWith("### ")) blocks.Add(new NoteBlock(NoteKind.Heading, line.TrimStart('#').Trim()));
            else blocks.Add(new NoteBlock(NoteKind.Paragraph, line));
        }
        // This is reached when every line was skipped, for example when the notes hold only the
        // matching version heading.
        if (blocks.Count == 0) blocks.Add(new NoteBlock(NoteKind.Paragraph, "Release notes are not available for this version."));
        return new NoteDocument(date, blocks);
    }
}
