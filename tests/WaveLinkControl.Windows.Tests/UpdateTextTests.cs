/*
 * Covers two update helpers: ReleaseNotesText turns markdown release notes into a date plus
 * heading, bullet and paragraph blocks, and formats text with a placeholder when blank and a
 * notice when too long; UpdateFailureClassifier reduces exceptions to fixed category strings and
 * checks report keys against an allowlist.
 */
using System.Net;
using System.Net.Sockets;
using WaveLinkControl.Windows.Updates;

namespace WaveLinkControl.Windows.Tests;

public sealed class UpdateTextTests
{
    [Fact]
    public void ReleaseNotesDropTheVersionHeadingAndKeepTheirStructure()
    {
        // The "# v1.2.0" heading is dropped for version "1.2", the Released line becomes Date
        // rather than a block, and both "-" and "*" start bullets.
        var notes = ReleaseNotesText.Parse("# v1.2.0\r\nReleased 2026-03-05\n\n## Fixes\n- Reconnects faster\n* Icons load\nPlain text.", "1.2");
        Assert.NotNull(notes.Date);
        Assert.Equal([(NoteKind.Heading, "Fixes"), (NoteKind.Bullet, "Reconnects faster"), (NoteKind.Bullet, "Icons load"), (NoteKind.Paragraph, "Plain text.")],
            notes.Blocks.Select(block => (block.Kind, block.Text)));
        // A heading naming a different version is kept as an ordinary heading.
        Assert.Equal((NoteKind.Heading, "v2.0"), (ReleaseNotesText.Parse("# v2.0", "1.2").Blocks[0].Kind, ReleaseNotesText.Parse("# v2.0", "1.2").Blocks[0].Text));
        Assert.Equal("Release notes are not available for this version.", ReleaseNotesText.Format("  "));
        Assert.EndsWith("Release notes truncated.", ReleaseNotesText.Format(new string('x', 20_000)));
    }

    [Fact]
    public void UpdateFailuresFallIntoTheFixedCategories()
    {
        Assert.Equal("http_404", UpdateFailureClassifier.Category(new HttpRequestException("x", null, HttpStatusCode.NotFound)));
        // A 302 status is not given its own http category and counts as network.
        Assert.Equal("network", UpdateFailureClassifier.Category(new HttpRequestException("x", null, HttpStatusCode.Found)));
        // The inner exception decides the category when the outer one is generic.
        Assert.Equal("io", UpdateFailureClassifier.Category(new InvalidOperationException("outer", new FileNotFoundException())));
        Assert.Equal("permission", UpdateFailureClassifier.Category(new UnauthorizedAccessException()));
        Assert.Equal("timeout", UpdateFailureClassifier.Category(new TaskCanceledException()));
        Assert.Equal("network", UpdateFailureClassifier.Category(new SocketException()));
        Assert.Equal("other", UpdateFailureClassifier.Category(new FormatException()));

        Assert.True(UpdateFailureClassifier.IsAllowedKey("updates.download.http_503"));
        // Only some status codes form allowed keys: 503 passes, 302 does not.
        Assert.False(UpdateFailureClassifier.IsAllowedKey("updates.download.http_302"));
        // Keys are checked as whole stage and category pairs, so an unknown stage or an extra
        // segment fails.
        Assert.False(UpdateFailureClassifier.IsAllowedKey("updates.install.io"));
        Assert.False(UpdateFailureClassifier.IsAllowedKey("updates.check.io.extra"));
    }
}
