/*
 * Kinds of release-note lines, and results of an update check.
 */
namespace WaveLinkControl.Windows.Updates;

internal enum NoteKind
{
    Heading,
    Bullet,
    Paragraph
}

internal enum UpdateResult
{
    NotConfigured,
    NotInstalled,
    Current,
    Available,
    Ready
}
