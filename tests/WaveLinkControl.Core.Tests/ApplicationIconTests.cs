/*
 * Exercises the icon lookup pieces: matching an application against a local catalog, merging
 * catalog entries, reading icon paths out of shortcut text, and the background icon cache. The
 * lookup tries its steps in a fixed order and reports which one matched. The cache answers null
 * until a background resolve has finished.
 */
using WaveLinkControl.Core.Bridge;

namespace WaveLinkControl.Core.Tests;

public sealed class ApplicationIconTests
{
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    /// <summary>
    /// Counts resolves with Interlocked because the cache may call it off the test thread. It
    /// answers from the id alone and ignores the name.
    /// </summary>
    private sealed class Source(Func<string, string?> icon) : IApplicationIconSource
    {
        public int Calls;
        public string ResolveIcon(string applicationId, string applicationName) { Interlocked.Increment(ref Calls); return icon(applicationId)!; }
    }

    private static LocalApplicationIconCandidate Candidate(string path, string name, params string[] aliases) => new(path, name, aliases);

    [Fact]
    public void FindMatchTriesAliasThenDisplayNameThenNormalizedName()
    {
        IReadOnlyList<LocalApplicationIconCandidate> catalog =
        [
            Candidate(@"C:\Apps\firefox.exe", "Firefox", "firefox.exe"),
            Candidate(@"C:\Apps\obs64.exe", "OBS Studio") with { AdditionalDisplayNames = ["OBS"] },
            Candidate(@"C:\Apps\chat.exe", "Chat"),
            Candidate(@"C:\Other\chat.exe", "chat"),
        ];

        // FIREFOX.EXE hits the alias firefox.exe regardless of case, so the unrelated display name
        // doesn't matter, and the id is classed executableName.
        Assert.Equal(("matched", "alias", "executableName"), Outcome(ApplicationIconLookup.FindMatch("FIREFOX.EXE", "whatever", catalog)));
        Assert.Equal(("matched", "displayName", "opaque"), Outcome(ApplicationIconLookup.FindMatch("obs", "obs", catalog)));
        // Neither x nor OBS-Studio.exe equals an alias or a display name, but the name matches OBS
        // Studio once normalized.
        Assert.Equal(("matched", "normalizedName", "opaque"), Outcome(ApplicationIconLookup.FindMatch("x", "OBS-Studio.exe", catalog)));
        // Two entries at different paths are named Chat and chat, so the display-name step finds
        // two and reports ambiguous instead of picking one.
        Assert.Equal(("ambiguous", "displayName", "opaque"), Outcome(ApplicationIconLookup.FindMatch("chat", "Chat", catalog)));
        // A UNC path is rejected as input, with match source none, even though Firefox alone would
        // match.
        Assert.Equal(("invalidInput", "none", "unsafe"), Outcome(ApplicationIconLookup.FindMatch(@"\\server\share\a.exe", "Firefox", catalog)));
        Assert.Equal("nameAbsent", ApplicationIconLookup.FindMatch("y", "Nothing", catalog).Reason);

        static (string, string, string) Outcome(ApplicationIconMatch match) => (match.Outcome, match.MatchSource, match.IdentifierClass);
    }

    [Fact]
    public void AddOrMergeFoldsAnExecutableIntoTheOnePackageThatClaimsIt()
    {
        var catalog = new Dictionary<string, LocalApplicationIconCandidate>(StringComparer.OrdinalIgnoreCase);
        // The package entry lists the exe path as an alias. Adding that exe afterwards merges into
        // the package instead of making a second key: the package id stays the path, the exe
        // becomes the fallback, and its name becomes an extra display name.
        ApplicationIconLookup.AddOrMerge(catalog, Candidate("package:Vendor.App_1!App", "App", @"C:\Program Files\App\app.exe") with { Source = "package" });
        var merged = ApplicationIconLookup.AddOrMerge(catalog, Candidate(@"C:\Program Files\App\app.exe", "App Desktop", @"C:\Program Files\App\app.exe"));

        Assert.Equal("package:Vendor.App_1!App", merged.ExecutablePath);
        Assert.Equal(@"C:\Program Files\App\app.exe", merged.FallbackExecutablePath);
        Assert.Contains("App Desktop", merged.AdditionalDisplayNames);
        Assert.Single(catalog);
    }

    [Fact]
    public void InternetShortcutsYieldAnIconOnlyForSteamGames()
    {
        Assert.Equal(@"C:\Steam\icons\game.ico", ShortcutIconMetadata.ParseInternetShortcut(
            "[InternetShortcut]\r\nURL=steam://rungameid/570\r\nIconFile=C:\\Steam\\icons\\game.ico\r\nIconIndex=0\r\n"));
        Assert.Null(ShortcutIconMetadata.ParseInternetShortcut("[InternetShortcut]\nURL=https://example.invalid/\nIconFile=C:\\a\\game.ico\n"));
        Assert.Null(ShortcutIconMetadata.ParseInternetShortcut("[InternetShortcut]\nURL=steam://rungameid/570\nURL=steam://rungameid/571\nIconFile=C:\\a\\game.ico\n"));
        Assert.Null(ShortcutIconMetadata.ParseInternetShortcut("[InternetShortcut]\nURL=steam://rungameid/570\nIconFile=C:\\a\\game.ico\nIconIndex=2\n"));
        // With hasIndex true, quotes and the trailing index are stripped, and a path without an
        // index gives null. A path containing .. is refused.
        Assert.Equal(@"C:\Apps\tool.exe", ShortcutIconMetadata.ParseIconLocation("\"C:\\Apps\\tool.exe\" , 0", hasIndex: true));
        Assert.Null(ShortcutIconMetadata.ParseIconLocation(@"C:\Apps\tool.exe", hasIndex: true));
        Assert.Null(ShortcutIconMetadata.ParseIconLocation(@"C:\Apps\..\tool.exe", hasIndex: false));
    }

    [Fact]
    public async Task IconCacheReturnsResolvedPngsAndCachesMisses()
    {
        var source = new Source(id => id == "good" ? Png : "not a png");
        using var cache = new ApplicationIconCache(source);
        var changed = 0;
        cache.Changed += (_, _) => changed++;

        // The first requests return null at once and queue background resolves, which
        // WaitForPendingAsync lets finish.
        Assert.Null(cache.GetIconData("good", "Good"));
        Assert.Null(cache.GetIconData("bad", "Bad"));
        await cache.WaitForPendingAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.Equal(Png, cache.GetIconData("good", "Good"));
        // The source answered bad with data that isn't a PNG, and that miss is cached, so asking
        // again makes no call. The empty id returns null without a call at all.
        Assert.Null(cache.GetIconData("bad", "Bad"));
        Assert.Null(cache.GetIconData("", "Blank"));
        await cache.WaitForPendingAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        // Two source calls, one each for good and bad, and one Changed event, for the icon that
        // resolved.
        Assert.Equal((2, 1), (source.Calls, changed));
    }
}
