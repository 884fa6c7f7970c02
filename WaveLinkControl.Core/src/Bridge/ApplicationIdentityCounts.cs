/*
 * Holds a fixed set of integer tallies as one immutable value; as a positional record it gets
 * value equality, so instances with identical counts compare equal.
 */
namespace WaveLinkControl.Core.Bridge;

/// <summary>
/// Parameter order sets the constructor and deconstruction order, so inserting or reordering a
/// field silently shifts every caller that passes or deconstructs arguments by position.
/// </summary>
public sealed record ApplicationIdentityCounts(
    int ProcessCount,
    int ProcessPathCount,
    int ProcessAumidCount,
    int ObservedCount,
    int IdEqualsName,
    int IdEqualsNameIgnoreCase,
    int IdEqualsNameNormalized,
    int AssignedCount,
    int AssignedIdEqualsName,
    int AssignedIdEqualsNameIgnoreCase,
    int AssignedIdEqualsNameNormalized,
    int FocusCount,
    int FocusIdEqualsName,
    int FocusIdEqualsNameIgnoreCase,
    int FocusIdEqualsNameNormalized,
    int IdEqualsPath,
    int IdEqualsExecutableName,
    int IdEqualsExecutableStem,
    int IdEqualsAumid,
    int IdEqualsFileDescription,
    int IdEqualsProductName,
    int Base64Utf8EqualsPath,
    int Base64Utf16EqualsPath);
