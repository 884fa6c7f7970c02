/*
 * Collects a cached list of installed applications and checks whether a named one is still
 * present. A background refresh gathers packaged apps for the current user, shell apps-folder
 * entries that resolve to a local executable or Steam .url shortcut, and Steam .url shortcuts
 * under the user and common Start Menu program folders, then passes them through
 * InstalledApplicationCandidateBuilder.Build. The result is kept under gate for 30 seconds, or
 * cleared for 5 seconds when the refresh throws. Every public member first calls StartRefresh, so
 * an expired cache starts a new capture. IsCurrent re-checks one candidate according to the source
 * recorded at capture.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using WaveLinkControl.Core.Bridge;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Windows.WaveLink;

internal sealed class WindowsInstalledApplicationCandidates : IRunningApplicationCandidates
{
    /// <summary>
    /// expires starts at its default value, so the first refresh begins here and GetCandidates
    /// returns an empty list until it finishes.
    /// </summary>
    public WindowsInstalledApplicationCandidates() { lock (gate) StartRefresh(); }
    /// <summary>
    /// The wait is capped at 3 seconds and a timeout is ignored, so this can return while the cache
    /// is still empty; cancellation of the token still propagates.
    /// </summary>
    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        Task task;
        // When the cache is fresh StartRefresh starts nothing, so this awaits the last refresh
        // task, which has already completed.
        lock (gate) { StartRefresh(); task = refresh ?? Task.CompletedTask; }
        try { await task.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }
    /// <summary>
    /// Expired data is never returned, even while a new refresh runs. The display name fills both
    /// of the snapshot's first two values, matching IsCurrent's lookup by Name.
    /// </summary>
    public IReadOnlyList<MacApplicationSnapshot> GetCandidates() { lock (gate) { StartRefresh(); return DateTimeOffset.UtcNow < expires ? [.. candidates.Select(x => new MacApplicationSnapshot(x.Name, x.Name, null))] : []; } }
    public bool IsCurrent(string id)
    {
        InstalledApplicationMetadata? candidate;
        // Only the first candidate with that name is checked, and only while the cache is
        // unexpired.
        lock (gate) candidate = DateTimeOffset.UtcNow < expires ? candidates.FirstOrDefault(x => x.Name == id) : null;
        if (candidate is null) return false;
        if (candidate.Source == "executable")
        {
            // The file must still be a local, reparse-free .exe and the naming rule used in
            // Capture must still yield the stored name, so a changed FileDescription makes the
            // candidate stale.
            if (!IsLocalFile(candidate.Provenance, ".exe")) return false;
            try
            {
                var description = FileVersionInfo.GetVersionInfo(candidate.Provenance).FileDescription;
                return (InstalledApplicationCandidateBuilder.IsCandidateName(description) ? description : Path.GetFileNameWithoutExtension(candidate.Provenance)) == candidate.Name;
            }
            catch { return false; }
        }
        // An AppUserModelId has the form family!app, so the part before '!' limits the query to
        // one package family; that family must still list an entry with the same name and id.
        if (candidate.Source == "package") return CapturePackages(candidate.Provenance.Split('!')[0]).Any(x => x.Name == candidate.Name && x.Provenance == candidate.Provenance);
        // The file name must still equal the stored name and the file must still parse as a Steam
        // shortcut with a local icon.
        return candidate.Source == "steamShortcut" && Path.GetFileNameWithoutExtension(candidate.Provenance) == candidate.Name && ReadSteamShortcut(candidate.Provenance) is not null;
    }

    /// <summary>
    /// Guards candidates, expires and refresh; the refresh task takes it only to publish its
    /// result, so the slow capture runs outside the lock.
    /// </summary>
    private readonly object gate = new();
    private IReadOnlyList<InstalledApplicationMetadata> candidates = [];
    private DateTimeOffset expires;
    private Task? refresh;

    /// <summary>
    /// Must be called while holding gate. Nothing starts while the cache is fresh or a refresh is
    /// running, so concurrent callers share one capture.
    /// </summary>
    private void StartRefresh()
    {
        if (DateTimeOffset.UtcNow < expires || refresh is { IsCompleted: false }) return;
        // A failed capture empties the list with a 5 second expiry, so a retry comes sooner than
        // after the 30 seconds a success lasts.
        refresh = Task.Run(() => { try { var captured = Capture(); lock (gate) { candidates = captured; expires = DateTimeOffset.UtcNow.AddSeconds(30); } } catch { lock (gate) { candidates = []; expires = DateTimeOffset.UtcNow.AddSeconds(5); } } });
    }

    private static IReadOnlyList<InstalledApplicationMetadata> Capture()
    {
        // Packages go in first; the shell scan and the Steam shortcut walk append to the same
        // list.
        var result = new List<InstalledApplicationMetadata>(CapturePackages());
        object? shell = null, folder = null, items = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            // Without the apps folder the catch below keeps the packages and the shortcut scan still runs.
            if (shellType is null || (shell = Activator.CreateInstance(shellType)) is null) throw new COMException("Shell.Application is unavailable.");
            folder = ((dynamic)shell).NameSpace("shell:AppsFolder");
            if (folder is null || (items = ((dynamic)folder).Items()) is null) throw new COMException("The shell's apps folder is unavailable.");
            var stopwatch = Stopwatch.StartNew();
            const int maximumShellEntries = 1024;
            dynamic dynamicItems = items;
            // The shell scan reads at most 1024 items and stops after 5 seconds.
            var length = Math.Min(maximumShellEntries, (int)dynamicItems.Count);
            for (var index = 0; index < length && stopwatch.Elapsed < TimeSpan.FromSeconds(5); index++)
            {
                object? item = null;
                try
                {
                    item = dynamicItems.Item(index);
                    if (item is null) continue;
                    string name = ((dynamic)item).Name;
                    if (!InstalledApplicationCandidateBuilder.IsCandidateName(name)) continue;
                    var target = ((dynamic)item).ExtendedProperty("System.Link.TargetParsingPath") as string;
                    var basicPath = ((dynamic)item).Path as string;
                    // The link's target path is preferred over the item's own path.
                    var executable = IsLocalFile(target, ".exe") ? target : IsLocalFile(basicPath, ".exe") ? basicPath : null;
                    // The trailing backslash keeps a sibling such as C:\WindowsApps from matching
                    // the Windows folder C:\Windows.
                    if (executable is not null && !executable.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        var description = FileVersionInfo.GetVersionInfo(executable).FileDescription;
                        // FileDescription is used when IsCandidateName accepts it, otherwise the
                        // file name without .exe; IsCurrent repeats this rule.
                        var chosen = InstalledApplicationCandidateBuilder.IsCandidateName(description) ? description : Path.GetFileNameWithoutExtension(executable);
                        if (InstalledApplicationCandidateBuilder.IsCandidateName(chosen)) result.Add(new(chosen, executable, "executable"));
                    }
                    else if (ReadSteamShortcut(basicPath) is not null) result.Add(new(name, basicPath!, "steamShortcut"));
                }
                catch { }
                finally { Release(item); }
            }
        }
        catch { }
        finally { Release(items); Release(folder); Release(shell); }
        // Runs even when the shell scan failed, because the outer catch only ends that scan.
        ReadSteamShortcuts(result);
        return InstalledApplicationCandidateBuilder.Build(result);
    }

    /// <summary>
    /// Breadth-first walk of the Start Menu program folders that adds each Steam .url shortcut
    /// under its file name.
    /// </summary>
    private static void ReadSteamShortcuts(List<InstalledApplicationMetadata> result)
    {
        var queue = new Queue<(string, int)>();
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            if (IsLocalDirectory(root)) queue.Enqueue((root, 0));
        var stopwatch = Stopwatch.StartNew();
        var entries = 0;
        const int maximumRecursiveDepth = 6;
        var directories = 0;
        // The scan is capped at 2048 entries, 256 directories and 2 seconds. The loop below checks
        // the entry and time caps again inside each directory.
        while (queue.Count > 0 && entries < 2048 && directories < 256 && stopwatch.Elapsed < TimeSpan.FromSeconds(2))
        {
            var (directory, depth) = queue.Dequeue();
            if (!IsLocalDirectory(directory)) continue;
            // Only directories that pass the local check count toward the 256 directory cap.
            directories++;
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    // entries counts across all directories, so one large folder can use the whole
                    // budget of 2048.
                    if (++entries > 2048 || stopwatch.Elapsed >= TimeSpan.FromSeconds(2)) break;
                    try
                    {
                        var attributes = File.GetAttributes(entry);
                        // Reparse points are skipped outright, so junctions and symbolic links are
                        // neither followed nor read.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                        // A subfolder is queued only while its parent is less than six levels deep
                        // and fewer than 256 folders are waiting.
                        if ((attributes & FileAttributes.Directory) != 0)
                        { if (depth < maximumRecursiveDepth && queue.Count < 256) queue.Enqueue((entry, depth + 1)); }
                        else if (entry.EndsWith(".url", StringComparison.OrdinalIgnoreCase) && ReadSteamShortcut(entry) is not null)
                            result.Add(new(Path.GetFileNameWithoutExtension(entry), entry, "steamShortcut"));
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// With family null every package of the current user is read, otherwise only that family. The
    /// limits are 512 packages, 2 seconds overall and 250 milliseconds per package's app list; a
    /// package that throws or times out is skipped and earlier results are kept.
    /// </summary>
    private static IReadOnlyList<InstalledApplicationMetadata> CapturePackages(string? family = null)
    {
        var result = new List<InstalledApplicationMetadata>();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var manager = new global::Windows.Management.Deployment.PackageManager();
            // The empty user string selects the current user.
            var packages = (family is null ? manager.FindPackagesForUser(string.Empty) : manager.FindPackagesForUser(string.Empty, family)).Take(512);
            foreach (var package in packages)
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(2)) break;
                try
                {
                    if (package.IsFramework || package.IsResourcePackage || !IsLocalDirectory(package.InstalledLocation.Path)) continue;
                    using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
                    // Blocks the capture thread; after 250 milliseconds the token cancels the wait
                    // and the exception is caught below.
                    var entries = package.GetAppListEntriesAsync().AsTask(timeout.Token).GetAwaiter().GetResult();
                    foreach (var entry in entries.Take(32))
                    {
                        var name = entry.DisplayInfo.DisplayName;
                        var id = entry.AppUserModelId;
                        // The AppUserModelId is stored as provenance, which IsCurrent later splits
                        // at '!'.
                        if (InstalledApplicationCandidateBuilder.IsCandidateName(name) && !string.IsNullOrWhiteSpace(id) && id.Length <= 512) result.Add(new(name, id, "package"));
                    }
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint GetDriveType(string? root);
    private static bool IsLocalDirectory(string? path) => IsLocalReparseFree(path, null);
    private static bool IsLocalFile(string? path, string extension) => IsLocalReparseFree(path, extension);
    private static bool IsLocalReparseFree(string? path, string? extension)
    {
        // These checks reject relative, UNC and forward-slash paths; searching from index 2
        // rejects any colon after the drive letter, such as a.url:x.
        if (string.IsNullOrWhiteSpace(path) || path.Length is < 4 or > 4096 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0 || path.Contains('/') || extension is not null && !path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var full = Path.GetFullPath(path); var root = Path.GetPathRoot(full);
            // GetDriveTypeW returns 3 for a fixed drive, so removable, network and optical roots
            // are refused.
            if (root is null || GetDriveType(root) != 3) return false;
            // For C:\Games\a.url the components are Games and a.url: Games must be a directory and
            // a.url a file. Without an extension, every component must be a directory.
            var components = full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            for (var index = 0; index < components.Length; index++)
            {
                current = Path.Combine(current, components[index]);
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != (extension is null || index < components.Length - 1)) return false;
            }
            // A bare root such as C:\ has no components and is rejected.
            return components.Length > 0;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns the icon path, or null unless there is exactly one URL= line accepted by
    /// IsSteamGameUrl and exactly one IconFile= line naming a local .ico; callers treat non-null as
    /// a valid shortcut.
    /// </summary>
    private static string? ReadSteamShortcut(string? path)
    {
        if (!IsLocalFile(path, ".url")) return null;
        try
        {
            using var stream = new FileStream(path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reading one byte past the 16384 byte limit tells an oversized file apart from one of
            // exactly 16384 bytes.
            var bytes = new byte[16_385]; var read = 0; while (read < bytes.Length) { var count = stream.Read(bytes, read, bytes.Length - read); if (count == 0) break; read += count; }
            if (read > 16_384 || read == 0) return null;
            var lines = System.Text.Encoding.UTF8.GetString(bytes, 0, read).TrimStart('\uFEFF').Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            var urls = lines.Where(x => x.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)).Select(x => x[4..].Trim()).ToArray();
            var icons = lines.Where(x => x.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase)).Select(x => x[9..].Trim().Trim('"')).ToArray();
            if (urls.Length != 1 || !InstalledApplicationCandidateBuilder.IsSteamGameUrl(urls[0])) return null;
            return icons.Length == 1 && IsLocalFile(icons[0], ".ico") ? icons[0] : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Drops every runtime reference to a COM object at once; other objects are ignored.
    /// </summary>
    private static void Release(object? value) { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
}
