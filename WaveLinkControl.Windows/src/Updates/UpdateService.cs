/*
 * Builds a Velopack update manager from assembly metadata and exposes check, download and apply
 * steps that report outcomes as UpdateStatus values. A local-test flag with no feed URL reads
 * packages from a folder under local app data. Without that flag, a feed that passes
 * UpdateFeedPolicy gets a web source whose downloader refuses off-origin URLs and redirects. Any
 * other combination leaves the manager null. CheckAsync stores the update it finds, which
 * DownloadAsync requires, so a check must come before a download, and RestartAndApply needs the
 * pending asset that a finished download leaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace WaveLinkControl.Windows.Updates;

/// <summary>Wraps Velopack so update failures remain non-fatal to the app.</summary>
internal sealed class UpdateService
{
    /// <summary>
    /// Null when no usable feed was configured; every public operation checks this first.
    /// </summary>
    private readonly UpdateManager? manager;
    /// <summary>
    /// Set by CheckAsync and read by DownloadAsync; a later check that finds nothing resets it to
    /// null.
    /// </summary>
    private UpdateInfo? available;
    // 0 = idle, 1 = downloading.
    private int downloading;

    /// <summary>Creates a manager from the release feed or a loopback test feed.</summary>
    public UpdateService()
    {
        AssemblyMetadataAttribute[] metadata = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        string? feed = metadata.FirstOrDefault(attribute => attribute.Key == "WaveLinkUpdateFeedUrl")?.Value;
        bool localTest = metadata.FirstOrDefault(attribute => attribute.Key == "WaveLinkLocalUpdateTest")?.Value == "true";
        // A test flag together with a feed URL matches neither branch, so the manager stays null
        // and CheckAsync reports NotConfigured.
        if (localTest && string.IsNullOrEmpty(feed))
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaveLinkControl-Update-Test");
            manager = new UpdateManager(new SimpleFileSource(new DirectoryInfo(directory)));
        }
        else if (!localTest && UpdateFeedPolicy.IsValidHttpsFeed(feed))
        {
            // The null-forgiving operators hold because IsValidHttpsFeed returns false for a null
            // string, since Uri.TryCreate fails on it.
            manager = new UpdateManager(new SimpleWebSource(feed!, new RestrictedDownloader(new Uri(feed!)), 30));
        }
    }

    /// <summary>Gets whether an update download is already running.</summary>
    public bool IsDownloading => Volatile.Read(ref downloading) != 0;

    /// <summary>Gets notes for the running package when the update manager cannot provide them.</summary>
    public string CurrentNotes
    {
        get
        {
            string? packageNotes = null;
            try
            {
                // The running version's own package, among the packages Velopack keeps for this install.
                IVelopackLocator locator = VelopackLocator.Current;
                // Any exception from the locator is swallowed below, so notes fall back to the
                // embedded resource instead of failing the getter.
                packageNotes = manager is null ? null : locator.GetLocalPackages().FirstOrDefault(package => package.Version == locator.CurrentlyInstalledVersion)?.NotesMarkdown;
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(packageNotes))
                return packageNotes;
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WaveLinkControl.Windows.ReleaseNotes.md");
            return stream is null
                ? "Release notes are not available for this version."
                : new StreamReader(stream).ReadToEnd();
        }
    }

    /// <summary>Checks for an update and waits for an already-installed update to restart.</summary>
    public async Task<UpdateStatus> CheckAsync()
    {
        if (manager is null) return new UpdateStatus(UpdateResult.NotConfigured);
        if (!manager.IsInstalled) return new UpdateStatus(UpdateResult.NotInstalled);
        // An update that is already downloaded is reported Ready before any network check, so it
        // is not looked up again.
        VelopackAsset? pending = manager.UpdatePendingRestart;
        if (pending is not null)
            return new UpdateStatus(UpdateResult.Ready, pending.Version.ToString(), pending.NotesMarkdown);
        available = await manager.CheckForUpdatesAsync();
        return available is null
            ? new UpdateStatus(UpdateResult.Current)
            : new UpdateStatus(UpdateResult.Available, available.TargetFullRelease.Version.ToString(), available.TargetFullRelease.NotesMarkdown);
    }

    /// <summary>Downloads the available update while invoking progress on the manager's apartment.</summary>
    public async Task<UpdateStatus> DownloadAsync(Action<int> progress, CancellationToken cancellationToken)
    {
        if (manager is null || available is null)
            throw new InvalidOperationException("No update is available.");
        // Only the caller that changes the flag from 0 to 1 proceeds; a concurrent second caller
        // sees 1 and throws.
        if (Interlocked.CompareExchange(ref downloading, 1, 0) != 0)
            throw new InvalidOperationException("An update download is already in progress.");
        try
        {
            // A local copy keeps this download and its notes fallback tied to one release even if
            // CheckAsync replaces the field meanwhile.
            UpdateInfo selected = available;
            await manager.DownloadUpdatesAsync(selected, progress, cancellationToken);
            // A download that completes without a pending asset throws here; the finally block
            // still clears the flag.
            VelopackAsset pending = manager.UpdatePendingRestart ?? throw new InvalidOperationException("The update is not ready to install.");
            return new UpdateStatus(UpdateResult.Ready, pending.Version.ToString(), pending.NotesMarkdown ?? selected.TargetFullRelease.NotesMarkdown);
        }
        finally
        {
            Volatile.Write(ref downloading, 0);
        }
    }

    /// <summary>Installs the prepared update and asks Velopack to restart the tray app.</summary>
    public void RestartAndApply()
    {
        VelopackAsset? pending = manager?.UpdatePendingRestart;
        if (pending is null) throw new InvalidOperationException("No update is ready to install.");
        // A non-null pending asset implies the manager is non-null, because the null-conditional
        // chain above yields null otherwise.
        manager!.WaitExitThenApplyUpdates(pending, silent: false, restart: true);
    }

    private sealed class RestrictedDownloader : HttpClientFileDownloader
    {
        private readonly Uri feed;

        public RestrictedDownloader(Uri feed)
        {
            this.feed = feed;
        }

        protected override Task<T> TryDownloadThenLowercase<T>(Func<string, Task<T>> download, string url)
        {
            // Every URL Velopack requests is checked against the feed's scheme, host and port, so
            // a URL with another host or port throws before any request is sent.
            if (!UpdateFeedPolicy.IsAllowedRequest(feed, url))
                throw new InvalidOperationException("Update request is outside the configured HTTPS origin.");
            return base.TryDownloadThenLowercase(download, url);
        }

        protected override HttpClientHandler CreateHttpClientHandler()
        {
            HttpClientHandler handler = base.CreateHttpClientHandler();
            // Redirects are turned off because the origin check only sees the requested URL, and a
            // followed redirect could leave that origin.
            handler.AllowAutoRedirect = false;
            return handler;
        }
    }
}
