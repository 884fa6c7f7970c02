/*
 * Checks that ApplicationIdentityCorrelation.Compare tallies how observed application ids relate
 * to local process identities, counting each kind of evidence once per distinct id.
 */
using System.Text;
using WaveLinkControl.Core.Bridge;

namespace WaveLinkControl.Core.Tests;

public sealed class ApplicationIdentityCorrelationTests
{
    [Fact]
    public void CountsEachEvidenceKindOncePerDistinctId()
    {
        const string path = @"C:\Games\game.exe";
        // Firefox repeats and counts once, and the blank id is dropped, leaving 5 observed ids.
        // Firefox's focus entry is named Other, so only wave-link matches on focus, and only after
        // normalization. game.EXE equals the executable name game.exe despite case. Only the UTF-8
        // Base64 form of the path appears.
        var counts = ApplicationIdentityCorrelation.Compare(
            [
                new ObservedApplicationIdentity("Firefox", "Firefox", Assigned: true),
                new ObservedApplicationIdentity("Firefox", "Other", Focus: true),
                new ObservedApplicationIdentity("wave-link", "Wave Link", Focus: true),
                new ObservedApplicationIdentity(path, "Game", Assigned: true),
                new ObservedApplicationIdentity(Convert.ToBase64String(Encoding.UTF8.GetBytes(path)), "Game"),
                new ObservedApplicationIdentity("game.EXE", "Game"),
                new ObservedApplicationIdentity(" ", "Blank"),
            ],
            [new LocalProcessIdentity(path, "game.exe", "game", null, "Firefox", "Game Product"), new LocalProcessIdentity(null, null, null, "App!Id", null, null)]);

        Assert.Equal((2, 1, 1, 5), (counts.ProcessCount, counts.ProcessPathCount, counts.ProcessAumidCount, counts.ObservedCount));
        Assert.Equal((1, 1, 2), (counts.IdEqualsName, counts.IdEqualsNameIgnoreCase, counts.IdEqualsNameNormalized));
        Assert.Equal((2, 1), (counts.AssignedCount, counts.AssignedIdEqualsName));
        Assert.Equal((2, 0, 0, 1), (counts.FocusCount, counts.FocusIdEqualsName, counts.FocusIdEqualsNameIgnoreCase, counts.FocusIdEqualsNameNormalized));
        Assert.Equal((1, 1, 0, 1), (counts.IdEqualsPath, counts.IdEqualsExecutableName, counts.IdEqualsExecutableStem, counts.IdEqualsFileDescription));
        Assert.Equal((1, 0), (counts.Base64Utf8EqualsPath, counts.Base64Utf16EqualsPath));
    }
}
