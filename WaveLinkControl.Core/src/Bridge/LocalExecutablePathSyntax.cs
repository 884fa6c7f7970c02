/*
 * Checks that a string is an absolute drive-letter path to an .exe file with no relative or
 * irregular segments.
 */
namespace WaveLinkControl.Core.Bridge;

using System;
using System.Linq;

/// <summary>
/// Strict local-path admission for executable identities.
/// </summary>
public static class LocalExecutablePathSyntax
{
    /// <summary>
    /// The shortest passing path is eight characters, such as C:\a.exe; IndexOf starts at index 2
    /// to skip the drive colon.
    /// </summary>
    public static bool IsAllowed(string? path)
        => !string.IsNullOrWhiteSpace(path)
            && path.Length > 7
            && path.Length <= 4096
            && char.IsAsciiLetter(path[0])
            && path[1] == ':'
            && path[2] == '\\'
            && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && path.IndexOf(':', 2) < 0
            && !path.Contains('/')
            && !path.Contains('\0')
            && !path.Split('\\').Any(segment => segment is "." or ".."
                || segment.EndsWith(' ') || segment.EndsWith('.'));
}
