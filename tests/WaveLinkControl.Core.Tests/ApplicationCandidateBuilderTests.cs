/*
 * Checks the two builders that turn running processes and installed entries into named application
 * candidates. Rows for one path merge, a blank description falls back to the file stem, and a name
 * claimed by two different paths is dropped. Names and Steam URLs are screened before building.
 */
using WaveLinkControl.Core.Bridge;

namespace WaveLinkControl.Core.Tests;

public sealed class ApplicationCandidateBuilderTests
{
    [Fact]
    public void RunningCandidatesAreNamedByDescriptionOrStemAndAmbiguousNamesDropped()
    {
        // Both discord.exe rows share a path, so they merge under the first description and keep
        // both number pairs. The two tool.exe paths both say Tool, so both are dropped. dead.exe,
        // whose fourth value is 0, is left out.
        var candidates = RunningApplicationCandidateBuilder.Build(
        [
            new(@"C:\Apps\discord.exe", "Discord", null, 10, 100),
            new(@"C:\Apps\discord.exe", "discord", null, 11, 200),
            new(@"C:\Apps\obs64.exe", " ", null, 12, 300),
            new(@"C:\A\tool.exe", "Tool", null, 13, 400),
            new(@"C:\B\tool.exe", "Tool", null, 14, 500),
            new(@"C:\Apps\dead.exe", "Dead", null, 0, 600),
        ]);

        Assert.Equal(["Discord", "obs64"], candidates.Select(x => x.Name));
        Assert.Equal([(10, 100L), (11, 200L)], candidates[0].Processes);
    }

    [Fact]
    public void InstalledCandidatesFollowTheSameNameAndProvenanceRules()
    {
        Assert.True(InstalledApplicationCandidateBuilder.IsCandidateName("Spotify"));
        Assert.False(InstalledApplicationCandidateBuilder.IsCandidateName("Bad\u0007Name"));
        Assert.False(InstalledApplicationCandidateBuilder.IsCandidateName(new string('x', 257)));
        Assert.True(InstalledApplicationCandidateBuilder.IsSteamGameUrl("STEAM://rungameid/570"));
        Assert.False(InstalledApplicationCandidateBuilder.IsSteamGameUrl("steam://rungameid/"));
        Assert.False(InstalledApplicationCandidateBuilder.IsSteamGameUrl("steam://rungameid/57a"));

        // The two Spotify rows differ only in name case and share one id, so they merge. Both Tool
        // paths are dropped and the empty name is rejected. Dota 2 comes first in the result
        // although it was added later.
        var built = InstalledApplicationCandidateBuilder.Build(
        [
            new("Spotify", "SpotifyAB.Spotify!App", "package"),
            new("spotify", "SpotifyAB.Spotify!App", "package"),
            new("Tool", @"C:\A\tool.exe", "executable"),
            new("Tool", @"C:\B\tool.exe", "executable"),
            new("Dota 2", @"C:\Start\Dota 2.url", "steamShortcut"),
            new("", @"C:\x.exe", "executable"),
        ]);
        Assert.Equal(["Dota 2", "Spotify"], built.Select(x => x.Name));
    }
}
