/*
 * Finds a base64 PNG icon for an application given its id and name. It matches them against a
 * cached catalog of local applications, built from installed packages, running processes with
 * audio sessions, the shell Apps folder, Start Menu shortcuts and App Paths registry keys.
 * ResolveWithDiagnostics rebuilds the catalog under a lock when it is at least 30 seconds old,
 * picks a match, and then extracts the icon outside the lock. Discovery also fills two side tables
 * keyed by candidate key: package logo readers and shortcut icon paths. It also fills diagnostic
 * counters exposed through CatalogCounts. Paths are screened by IsAllowedLocalPath before they are
 * read, and icons are drawn at 64x64 and dropped if the PNG passes 32 KB.
 */
using System.Diagnostics;
using System.Drawing;
using WaveLinkControl.Core.Bridge;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Management.Deployment;
using Environment = System.Environment;
using File = System.IO.File;
using FileStream = System.IO.FileStream;
using MemoryStream = System.IO.MemoryStream;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WaveLinkControl.Windows.WaveLink;

internal sealed class WindowsApplicationIconSource : IApplicationIconDiagnosticSource
{
    /// <summary>
    /// Caps the total catalog size. Every discovery stage checks apps.Count against it before
    /// adding, so once early stages fill the catalog, later stages add nothing.
    /// </summary>
    private const int MaximumCatalogEntries = 2048;

    /// <summary>
    /// Guards catalog, refreshedAt and the three dictionaries below. Discovery runs while this lock
    /// is held, so other resolves wait for a refresh to finish, which can take up to about eight
    /// seconds.
    /// </summary>
    private readonly object gate = new();
    private IReadOnlyList<LocalApplicationIconCandidate> catalog = [];
    /// <summary>
    /// MinValue makes the first resolve always trigger discovery.
    /// </summary>
    private DateTimeOffset refreshedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Maps a "shortcut:" key to the icon target path parsed from that shortcut; cleared and
    /// refilled on each discovery.
    /// </summary>
    private readonly Dictionary<string, string> shortcutIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds deferred logo readers keyed by a "package:" key, so image I/O happens only for a
    /// matched candidate and outside the lock.
    /// </summary>
    private readonly Dictionary<string, Func<string?>> packagedIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counters are reset at each discovery, so they describe the most recent catalog build only.
    /// </summary>
    private readonly Dictionary<string, int> catalogCounts = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, int> CatalogCounts
    {
        get
        {
            // Returns a copy made under the lock, so callers get a stable snapshot even if a
            // refresh clears the live dictionary afterwards.
            lock (gate) return new Dictionary<string, int>(catalogCounts);
        }
    }

    public string? ResolveIcon(string applicationId, string applicationName) =>
        ResolveWithDiagnostics(applicationId, applicationName).IconData;

    public ApplicationIconResolution ResolveWithDiagnostics(string applicationId, string applicationName)
    {
        ApplicationIconMatch match;
        Func<string?>? packageIcon = null;
        string? shortcutPath = null;
        lock (gate)
        {
            // For example, a catalog built at t=0 is reused at t=29s and rebuilt by the first call
            // at or after t=30s.
            if (DateTimeOffset.UtcNow - refreshedAt >= TimeSpan.FromSeconds(30))
            {
                catalog = DiscoverLocalApplications();
                refreshedAt = DateTimeOffset.UtcNow;
            }
            match = ApplicationIconLookup.FindMatch(applicationId, applicationName, catalog);
            // The delegate and path are copied out while the lock is held, because a later refresh
            // clears both dictionaries; a captured delegate stays usable after that.
            if (match.Candidate?.Source == "package")
                packagedIcons.TryGetValue(match.Candidate.ExecutablePath, out packageIcon);
            if (match.Candidate?.Source == "shortcut")
                shortcutIcons.TryGetValue(match.Candidate.ExecutablePath, out shortcutPath);
        }

        // Everything from here on runs without the lock, so slow icon extraction does not block
        // other callers.
        var candidate = match.Candidate;
        if (candidate is null)
            return new ApplicationIconResolution(null, match.Outcome, match.MatchSource, match.IdentifierClass) { Reason = match.Reason };
        // For package candidates the stored logo reader is tried first; if it gives nothing, the
        // manifest's executable, when present, supplies its associated icon instead.
        if (candidate.Source == "package")
        {
            string? package = packageIcon?.Invoke();
            if (package is not null)
                return new ApplicationIconResolution(package, "resolvedPackage", match.MatchSource, match.IdentifierClass);
            string? fallback = candidate.FallbackExecutablePath;
            if (fallback is not null && IsAllowedLocalExecutable(fallback))
                package = ExtractPng(fallback);
            return new ApplicationIconResolution(package, package is null ? "extractionFailed" : "resolvedExecutable", match.MatchSource, match.IdentifierClass)
            {
                Reason = package is null ? "packageExtractionFailed" : "none"
            };
        }
        // A shortcut match without a stored icon path yields a null icon and the
        // "extractionFailed" outcome.
        if (candidate.Source == "shortcut")
        {
            string? shortcut = shortcutPath is null ? null : ExtractShortcutPng(shortcutPath);
            return new ApplicationIconResolution(shortcut, shortcut is null ? "extractionFailed" : "resolvedShell", match.MatchSource, match.IdentifierClass);
        }
        // Process, App Paths and shell candidates are keyed by executable path, which is checked
        // again here at resolve time rather than relying on the check made during discovery.
        if (!IsAllowedLocalExecutable(candidate.ExecutablePath))
            return new ApplicationIconResolution(null, "pathRejected", match.MatchSource, match.IdentifierClass);
        string? icon = ExtractPng(candidate.ExecutablePath);
        return new ApplicationIconResolution(
            icon,
            icon is null ? "extractionFailed" : candidate.Source == "shell" ? "resolvedShell" : "resolvedExecutable",
            match.MatchSource,
            match.IdentifierClass);
    }

    /// <summary>
    /// Builds the catalog in a fixed order under one stopwatch with cumulative budgets: packages
    /// until 3s, processes until 5s, shell items until 7s, Start Menu and App Paths until 8s. The
    /// order matters, because the shell stage looks up "package:" entries added by the package
    /// stage. Entries are keyed case-insensitively by "package:", "shortcut:" or full executable
    /// path. It must be called with the gate held, since it mutates the shared dictionaries.
    /// </summary>
    private IReadOnlyList<LocalApplicationIconCandidate> DiscoverLocalApplications()
    {
        var apps = new Dictionary<string, LocalApplicationIconCandidate>(StringComparer.OrdinalIgnoreCase);
        // The side tables are rebuilt together with the catalog, so entries from the previous
        // build cannot point at candidates that no longer exist.
        packagedIcons.Clear();
        shortcutIcons.Clear();
        catalogCounts.Clear();
        var catalogTimer = Stopwatch.StartNew();

        try
        {
            // An empty user SID asks for the current user's packages; at most 512 are looked at.
            var packages = new PackageManager().FindPackagesForUser(string.Empty).Take(512);
            foreach (Package package in packages)
            {
                if (apps.Count >= MaximumCatalogEntries || catalogTimer.Elapsed > TimeSpan.FromSeconds(3))
                    break;
                try
                {
                    // Framework and resource packages carry no launchable apps of their own and
                    // are skipped, as are packages whose install folder fails the path check.
                    if (package.IsFramework || package.IsResourcePackage || !IsAllowedLocalPath(package.InstalledLocation.Path, true))
                        continue;
                    // The manifest is read first and adds "package:<family>!<Id>" entries. When an
                    // AppListEntry's AppUserModelId has the same family!Id form, the loop below
                    // merges into that entry instead of adding a second one.
                    ReadPackageManifest(apps, package.Id.FamilyName, package.InstalledLocation.Path);
                    using var listCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    // The async listing is awaited synchronously with a one-second cancellation,
                    // and at most 32 entries per package are used.
                    var packageApps = package.GetAppListEntriesAsync().AsTask(listCancellation.Token).GetAwaiter().GetResult().Take(32);
                    foreach (AppListEntry entry in packageApps)
                    {
                        var id = entry.AppUserModelId;
                        var displayName = entry.DisplayInfo.DisplayName;
                        if (!string.IsNullOrWhiteSpace(id) && id.Length <= 4096 && !string.IsNullOrWhiteSpace(displayName) && displayName.Length <= 256 && apps.Count < MaximumCatalogEntries)
                        {
                            string key = "package:" + id;
                            // If a manifest entry already exists, its names become additional
                            // names and the AppListEntry name becomes primary. The manifest's
                            // aliases and fallback executable are kept.
                            string[] packageDisplayNames = apps.TryGetValue(key, out var existing)
                                ? [.. existing.AdditionalDisplayNames, existing.DisplayName]
                                : [];
                            apps[key] = new LocalApplicationIconCandidate(key, displayName, existing?.Aliases ?? [id])
                            {
                                Source = "package",
                                AdditionalDisplayNames = packageDisplayNames,
                                FallbackExecutablePath = existing?.FallbackExecutablePath
                            };
                            // The manifest's logo reader is captured before it is replaced, so the
                            // new reader can fall back to the package's own logo files when the
                            // system logo cannot be read.
                            packagedIcons.TryGetValue(key, out var localLogo);
                            packagedIcons[key] = () =>
                            {
                                string? logo = ReadPackageLogo(entry);
                                return logo ?? localLogo?.Invoke();
                            };
                            Count("iconCatalogPackageCount");
                        }
                    }
                }
                catch
                {
                    // A failure in one package is counted and enumeration moves on to the next
                    // package.
                    Count("iconCatalogEnumerationFailureCount");
                }
            }
        }
        catch
        {
            Count("iconCatalogEnumerationFailureCount");
        }

        try
        {
            // The process scan gets whichever is smaller: two seconds or what is left of the
            // five-second mark. For example, at 3.4s elapsed it gets 1.6s.
            var remaining = TimeSpan.FromSeconds(5) - catalogTimer.Elapsed;
            foreach (var process in WindowsApplicationInventory.CaptureWithAudioSessions(remaining < TimeSpan.FromSeconds(2) ? remaining : TimeSpan.FromSeconds(2)))
            {
                if (apps.Count >= MaximumCatalogEntries || catalogTimer.Elapsed > TimeSpan.FromSeconds(5))
                    break;
                try
                {
                    var executablePath = process.ExecutablePath;
                    // A process is skipped unless it is flagged by IsTrustedLocalExecutable and
                    // its path passes the executable check.
                    if (!process.IsTrustedLocalExecutable || executablePath is null || !IsAllowedLocalExecutable(executablePath))
                        continue;
                    AddCandidate(apps, executablePath, process.ApplicationUserModelId, process);
                    Count("iconCatalogProcessCount");
                    var audioNames = ApplicationIconLookup.LocalDisplayNames(process.AudioSessionDisplayNames.ToArray());
                    // Audio session names are only tallied here; they enter the candidate through
                    // AddCandidate's process argument.
                    catalogCounts["iconCatalogAudioSessionNameCount"] = catalogCounts.GetValueOrDefault("iconCatalogAudioSessionNameCount") + audioNames.Count;
                }
                catch
                {
                    Count("iconCatalogEnumerationFailureCount");
                }
            }
        }
        catch
        {
            Count("iconCatalogEnumerationFailureCount");
        }

        ReadShellApps(apps, catalogTimer);
        ReadStartMenuShortcuts(apps, catalogTimer);

        // Covers four combinations, both hives in both registry views. The break leaves only the
        // inner view loop, so after the budget is hit each remaining combination stops at this
        // same check.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            if (apps.Count >= MaximumCatalogEntries || catalogTimer.Elapsed > TimeSpan.FromSeconds(8))
                break;
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var appPaths = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths", false);
                if (appPaths is null)
                    continue;
                foreach (string subKeyName in appPaths.GetSubKeyNames().Take(512))
                {
                    if (apps.Count >= MaximumCatalogEntries || catalogTimer.Elapsed > TimeSpan.FromSeconds(8))
                        break;
                    try
                    {
                        using var subKey = appPaths.OpenSubKey(subKeyName, false);
                        // The default value is read unexpanded, then trimmed of spaces and quotes
                        // before expansion, so a value such as "%ProgramFiles%\App\app.exe" in
                        // quotes becomes a plain absolute path.
                        if (subKey?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string path)
                            continue;
                        var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                        if (IsAllowedLocalExecutable(expanded))
                        {
                            AddCandidate(apps, expanded, null);
                            Count("iconCatalogAppPathCount");
                        }
                    }
                    catch
                    {
                        Count("iconCatalogEnumerationFailureCount");
                    }
                }
            }
            catch
            {
                Count("iconCatalogEnumerationFailureCount");
            }
        }
        catalogCounts["iconCatalogEntryCount"] = apps.Count;
        // The budget counter records builds that reached the eight-second mark by the end,
        // whichever stage used the time.
        if (catalogTimer.Elapsed >= TimeSpan.FromSeconds(8))
            Count("iconCatalogBudgetHitCount");
        return apps.Values.ToArray();
    }

    /// <summary>
    /// Enumerates shell:AppsFolder through the late-bound Shell.Application COM object, up to 1024
    /// items and until seven seconds have passed. An item whose AppUserModel ID matches a package
    /// entry only adds its name to that entry. Other items are tied to an executable found from the
    /// link target or item path.
    /// </summary>
    private void ReadShellApps(Dictionary<string, LocalApplicationIconCandidate> apps, Stopwatch timer)
    {
        object? shell = null;
        object? folder = null;
        object? items = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
                return;
            shell = Activator.CreateInstance(shellType);
            if (shell is null)
                return;
            folder = ((dynamic)shell).NameSpace("shell:AppsFolder");
            if (folder is null)
                return;
            items = ((dynamic)folder).Items();
            const int limit = 1024;
            int count = Math.Min(limit, (int)((dynamic)items).Count);
            for (int i = 0; i < count && apps.Count < MaximumCatalogEntries && timer.Elapsed < TimeSpan.FromSeconds(7); i++)
            {
                object? item = null;
                try
                {
                    item = ((dynamic)items).Item(i);
                    if (item is null)
                        continue;
                    string candidateName = ((dynamic)item).Name;
                    string? appId = ((dynamic)item).ExtendedProperty("System.AppUserModel.ID") as string;
                    string? link = ((dynamic)item).ExtendedProperty("System.Link.TargetParsingPath") as string;
                    string? itemPath = ((dynamic)item).Path as string;
                    if (string.IsNullOrWhiteSpace(candidateName) || candidateName.Length > 256)
                        continue;
                    // For package candidates ExecutablePath holds the "package:" key, so this
                    // write replaces the same entry that was found.
                    if (appId is not null && apps.TryGetValue("package:" + appId, out var packageApp))
                    {
                        string path = packageApp.ExecutablePath;
                        apps[path] = packageApp with
                        {
                            AdditionalDisplayNames = [.. packageApp.AdditionalDisplayNames, candidateName]
                        };
                        Count("iconCatalogShellCount");
                        continue;
                    }
                    // The link target is preferred over the item path. A null value becomes an
                    // empty string, which fails the check, so items without either path are
                    // counted as rejected.
                    string? targetPath = IsAllowedLocalExecutable(link ?? "")
                        ? link
                        : IsAllowedLocalExecutable(itemPath ?? "") ? itemPath : null;
                    if (targetPath is null)
                    {
                        Count("iconCatalogRejectedTargetCount");
                        continue;
                    }
                    var candidate = AddCandidate(apps, targetPath, appId);
                    // Adds the item path as an alias, drops blank or over-long values, and removes
                    // case-insensitive duplicates; the Cast is safe because nulls were filtered
                    // out first.
                    var aliases = candidate.Aliases.Concat([itemPath]).Where(alias => !string.IsNullOrWhiteSpace(alias) && alias.Length <= 4096).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    // AddCandidate returns the merged candidate, which may already exist from an
                    // earlier stage. Source stays "package" if it was one, otherwise it becomes
                    // "shell", so resolves report "resolvedShell".
                    apps[candidate.ExecutablePath] = candidate with
                    {
                        AdditionalDisplayNames = [.. candidate.AdditionalDisplayNames, candidateName],
                        Aliases = aliases,
                        Source = candidate.Source == "package" ? "package" : "shell"
                    };
                    Count("iconCatalogShellCount");
                }
                catch
                {
                    Count("iconCatalogEnumerationFailureCount");
                }
                finally
                {
                    // Each item's COM reference is released even when the item is skipped or
                    // throws.
                    ReleaseCom(item);
                }
            }
        }
        catch
        {
            Count("iconCatalogEnumerationFailureCount");
        }
        finally
        {
            // The COM objects are released in the reverse order of creation, and nulls are
            // ignored.
            ReleaseCom(items);
            ReleaseCom(folder);
            ReleaseCom(shell);
        }
    }

    /// <summary>
    /// Walks the per-user and common Start Menu folders breadth first. It stops after 4096 visited
    /// entries or at the eight-second mark, and keeps at most 1024 directories queued. Icon targets
    /// come from .url files read as text and from .lnk files through WScript.Shell's IconLocation.
    /// Each accepted shortcut becomes a separate "shortcut:" entry, with its icon path stored in
    /// shortcutIcons.
    /// </summary>
    private void ReadStartMenuShortcuts(Dictionary<string, LocalApplicationIconCandidate> apps, Stopwatch timer)
    {
        object? shell = null;
        try
        {
            string[] roots =
            [
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            ];
            // Roots that fail the path check, including an empty folder path, are dropped, and two
            // roots naming the same folder are walked once.
            var queue = new Queue<string>(roots.Where(root => IsAllowedLocalPath(root, true)).Distinct(StringComparer.OrdinalIgnoreCase));
            int visited = 0;
            while (queue.Count > 0 && visited < 4096 && apps.Count < MaximumCatalogEntries && timer.Elapsed < TimeSpan.FromSeconds(8))
            {
                string directory = queue.Dequeue();
                // Queued subdirectories were only attribute-checked when found, so each one gets
                // the full path check when it is dequeued.
                if (!IsAllowedLocalPath(directory, true))
                    continue;
                try
                {
                    foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
                    {
                        // visited counts entries across all directories, so this check and the
                        // outer loop enforce one shared limit of 4096.
                        if (++visited > 4096 || apps.Count >= MaximumCatalogEntries || timer.Elapsed >= TimeSpan.FromSeconds(8))
                        {
                            break;
                        }
                        try
                        {
                            var attributes = File.GetAttributes(entry);
                            // Reparse points are skipped, so the walk never follows a junction or
                            // link out of the Start Menu tree.
                            if ((attributes & FileAttributes.ReparsePoint) != 0)
                                continue;
                            if ((attributes & FileAttributes.Directory) != 0)
                            {
                                // When 1024 directories are already waiting, further
                                // subdirectories are not walked at all.
                                if (queue.Count < 1024)
                                    queue.Enqueue(entry);
                                continue;
                            }
                            var extension = Path.GetExtension(entry);
                            if (!extension.Equals(".url", StringComparison.OrdinalIgnoreCase) &&
                                !extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!IsAllowedLocalPath(entry, false))
                                continue;
                            string? target = null;
                            if (extension.Equals(".url", StringComparison.OrdinalIgnoreCase))
                            {
                                using var input = File.OpenRead(entry);
                                // Empty files and files over the limit are rejected before
                                // reading. The buffer is one larger than the limit, so reads are
                                // bounded even if the file changes.
                                if (input.Length <= 0 || input.Length > ShortcutIconMetadata.MaximumTextLength)
                                    continue;
                                using var reader = new StreamReader(input);
                                var characters = new char[ShortcutIconMetadata.MaximumTextLength + 1];
                                int length = reader.ReadBlock(characters, 0, characters.Length);
                                target = ShortcutIconMetadata.ParseInternetShortcut(new string(characters, 0, length));
                            }
                            else
                            {
                                // A single WScript.Shell instance is created on the first .lnk
                                // file, reused for the rest, and released in the outer finally.
                                shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                                object? link = null;
                                try
                                {
                                    link = ((dynamic)shell!).CreateShortcut(entry);
                                    // hasIndex takes the ",0" index an IconLocation carries,
                                    // while ExtractShortcutPng later parses the stored path
                                    // with hasIndex off.
                                    target = ShortcutIconMetadata.ParseIconLocation((string?)((dynamic)link!).IconLocation, hasIndex: true);
                                }
                                finally
                                {
                                    ReleaseCom(link);
                                }
                            }
                            // The parsed icon target must itself be an existing regular file that
                            // passes the path check, not a directory.
                            if (target is null || !IsAllowedLocalPath(target, false))
                                continue;
                            var displayName = Path.GetFileNameWithoutExtension(entry);
                            // The shortcut's file name is its display name, and the shortcut is
                            // dropped when LocalDisplayNames rejects that name.
                            if (ApplicationIconLookup.LocalDisplayNames([displayName]).Count == 0)
                                continue;
                            // The key includes the full shortcut path, so same-named shortcuts in
                            // different folders stay separate. The plain assignment means these
                            // entries are never merged with executable entries.
                            string key = "shortcut:" + entry;
                            apps[key] = new LocalApplicationIconCandidate(
                                key,
                                displayName,
                                Array.Empty<string>())
                            {
                                Source = "shortcut"
                            };
                            shortcutIcons[key] = target;
                            Count("iconCatalogShortcutCount");
                        }
                        catch
                        {
                            Count("iconCatalogEnumerationFailureCount");
                        }
                    }
                }
                catch
                {
                    Count("iconCatalogEnumerationFailureCount");
                }
            }
        }
        catch
        {
            Count("iconCatalogEnumerationFailureCount");
        }
        finally { ReleaseCom(shell); }
    }

    /// <summary>
    /// Receives the icon target stored in shortcutIcons. It is parsed again without an index as
    /// validation. Targets ending in .exe get their associated icon, and other files are loaded as
    /// icon files of up to 1 MiB. Any failure yields null.
    /// </summary>
    private static string? ExtractShortcutPng(string path)
    {
        try
        {
            string? iconLocation = ShortcutIconMetadata.ParseIconLocation(path, hasIndex: false);
            if (iconLocation is null || !IsAllowedLocalPath(path, false))
                return null;
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return ExtractPng(path);
            using var file = File.OpenRead(path);
            if (file.Length <= 0 || file.Length > 1_048_576)
                return null;
            // Reading into a buffer one byte larger than the limit means a file that grew past 1
            // MiB after the length check reads more than 1,048,576 bytes and is rejected.
            var data = new byte[1_048_577];
            int read = file.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            if (read <= 0 || read > 1_048_576)
                return null;
            using var memory = new MemoryStream(data, 0, read, writable: false);
            // Asking for 64x64 selects the closest image in the icon file; data that is not an
            // icon throws and ends in null.
            using var icon = new Icon(memory, new Size(64, 64));
            using var bitmap = new Bitmap(64, 64);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.DrawIcon(icon, new Rectangle(0, 0, 64, 64));
            return EncodePng(bitmap);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime-callable-wrapper reference at once; non-COM values
    /// and null are ignored.
    /// </summary>
    private static void ReleaseCom(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// Missing keys start from 0. The dictionary is not synchronized itself; callers run inside
    /// discovery, which holds the gate.
    /// </summary>
    private void Count(string key)
    {
        catalogCounts[key] = catalogCounts.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Parses the package's AppxManifest.xml, up to 2 MiB, with DTDs prohibited and no resolver.
    /// Application elements are matched by local name, whatever their namespace. For up to 32 of
    /// them it adds a "package:&lt;family&gt;!&lt;Id&gt;" candidate and stores a reader for the
    /// manifest logo files.
    /// </summary>
    private void ReadPackageManifest(Dictionary<string, LocalApplicationIconCandidate> apps, string family, string directory)
    {
        try
        {
            var path = Path.Combine(directory, "AppxManifest.xml");
            if (!IsAllowedLocalPath(path, false) || new FileInfo(path).Length is <= 0 or > 2_097_152)
                return;
            using var input = File.OpenRead(path);
            using var reader = System.Xml.XmlReader.Create(input, new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 2_097_152
            });
            var document = System.Xml.Linq.XDocument.Load(reader);
            foreach (var application in document.Descendants()
                         .Where(element => element.Name.LocalName == "Application")
                         .Take(32))
            {
            if (apps.Count >= MaximumCatalogEntries)
                break;
            string? appId = (string?)application.Attribute("Id");
            // Ids containing separators are rejected, so the family!Id key can be split
            // unambiguously and cannot contain path syntax.
            if (string.IsNullOrWhiteSpace(appId) || appId.Length > 256 || appId.IndexOfAny(['!', '\\', '/', ':', '\0']) >= 0)
                continue;
            string key = family + "!" + appId;
            var visual = application.Elements().FirstOrDefault(element => element.Name.LocalName == "VisualElements");
            var displayName = (string?)visual?.Attribute("DisplayName");
            // A "ms-resource:" value is a resource reference rather than readable text, so the Id
            // becomes the display name instead.
            if (string.IsNullOrWhiteSpace(displayName) ||
                displayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ||
                displayName.Length > 256)
            {
                displayName = appId;
            }
            string manifestKey = "package:" + key;
            string? executableRelative = (string?)application.Attribute("Executable");
            // For example, Executable="app\Foo.exe" resolves to <directory>\app\Foo.exe and yields
            // the aliases family!Id, that full path, "Foo.exe" and "Foo".
            string? executablePath = ResolvePackageFile(directory, executableRelative, true);
            string[] aliases = executablePath is null
                ? [key]
                : [key, executablePath, Path.GetFileName(executablePath), Path.GetFileNameWithoutExtension(executablePath)];
            var additionalNames = ApplicationIconLookup.LocalDisplayNames([
                displayName,
                executablePath is null ? null : Path.GetFileName(executablePath),
                executablePath is null ? null : Path.GetFileNameWithoutExtension(executablePath)
            ]);
            // The 44x44 logo is preferred, and the 150x150 logo is used only when it is absent.
            string? logo = (string?)visual?.Attribute("Square44x44Logo") ?? (string?)visual?.Attribute("Square150x150Logo");
            IReadOnlyList<string> logoFiles = ResolvePackageLogoFiles(directory, logo);
            apps[manifestKey] = new LocalApplicationIconCandidate(manifestKey, displayName, aliases)
            {
                Source = "package",
                AdditionalDisplayNames = additionalNames,
                FallbackExecutablePath = executablePath
            };
            // The file list is resolved now, but the images are decoded only when this delegate is
            // called at resolve time.
            packagedIcons[manifestKey] = () => ReadLocalPackageLogo(logoFiles);
            Count("iconCatalogManifestAppCount");
            }
        }
        catch { Count("iconCatalogManifestFailureCount"); }
    }

    /// <summary>
    /// Turns a manifest-relative path into a full path that must stay inside the package folder.
    /// For example, with directory C:\P, the value "..\x.exe" becomes C:\x.exe and fails the prefix
    /// test. executableOnly selects the executable check instead of the plain file check.
    /// </summary>
    private static string? ResolvePackageFile(string directory, string? relative, bool executableOnly)
    {
        if (!ApplicationIconLookup.IsPackageRelativeFile(relative))
            return null;
        var parts = relative!.Replace('/', '\\').Split('\\');
        string candidate = Path.GetFullPath(Path.Combine(directory, Path.Combine(parts)));
        // The separator is appended to the prefix, so a sibling such as C:\P2\x.exe cannot pass
        // for directory C:\P.
        if (!candidate.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return executableOnly
            ? IsAllowedLocalExecutable(candidate) ? candidate : null
            : IsAllowedLocalPath(candidate, false) ? candidate : null;
    }

    /// <summary>
    /// Lists the exact logo file first, then up to 32 scale or target-size variants beside it. For
    /// example, "Assets\Logo.png" also matches Assets\Logo.scale-100.png and
    /// Assets\Logo.targetsize-44.png. Variants are searched only when the exact name is a plain
    /// file name with a .png, .jpg, .jpeg or .ico extension.
    /// </summary>
    private static IReadOnlyList<string> ResolvePackageLogoFiles(string directory, string? relative)
    {
        if (!ApplicationIconLookup.IsPackageRelativeFile(relative))
            return [];
        string? exact = ResolvePackageFile(directory, relative, false);
        var files = new List<string>();
        if (exact is not null) files.Add(exact);
        var relativeDirectory = Path.GetDirectoryName(relative!.Replace('/', Path.DirectorySeparatorChar)) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(relative);
        string extension = Path.GetExtension(relative);
        // The extension test compares exact strings, so only these lower-case spellings go on to
        // the variant search.
        if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".ico" ||
            baseName.IndexOfAny(['*', '?', ':', '\\', '/']) >= 0)
        {
            return files;
        }
        string searchDirectory = string.IsNullOrEmpty(relativeDirectory)
            ? directory
            : Path.GetFullPath(Path.Combine(directory, relativeDirectory));
        // A search folder outside the package folder returns only the exact file found so far.
        if (!searchDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase) &&
            !searchDirectory.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return files;
        }
        if (!IsAllowedLocalPath(searchDirectory, true))
            return files;
        foreach (string variant in Directory.EnumerateFiles(searchDirectory, baseName + ".*" + extension).Take(32))
        {
            // The suffix is the part of the name after the base name; for Logo.scale-200.png it is
            // ".scale-200".
            string suffix = Path.GetFileNameWithoutExtension(variant)[baseName.Length..];
            if (suffix.StartsWith(".scale-", StringComparison.OrdinalIgnoreCase) ||
                suffix.StartsWith(".targetsize-", StringComparison.OrdinalIgnoreCase))
            {
                // Each variant goes through ResolvePackageFile again, so it gets the same
                // containment and path checks as the exact file.
                string? resolved = ResolvePackageFile(directory, Path.GetRelativePath(directory, variant), false);
                if (resolved is not null) files.Add(resolved);
            }
        }
        return files;
    }

    /// <summary>
    /// Tries the files in order and returns the first that is at most 1 MiB, decodes with at most
    /// 2048 pixels per side, and encodes within the PNG size limit. Errors skip only the current
    /// file.
    /// </summary>
    private static string? ReadLocalPackageLogo(IReadOnlyList<string> files)
    {
        foreach (string file in files)
        {
            try
            {
                if (!IsAllowedLocalPath(file, false) || new FileInfo(file).Length is <= 0 or > 1_048_576)
                    continue;
                using var input = File.OpenRead(file);
                using var image = Image.FromStream(input, useEmbeddedColorManagement: false, validateImageData: true);
                if (image.Width > 2048 || image.Height > 2048)
                    continue;
                using var bitmap = new Bitmap(64, 64);
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.DrawImage(image, new Rectangle(0, 0, 64, 64));
                string? encoded = EncodePng(bitmap);
                if (encoded is not null)
                    return encoded;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Asks the system for a 64x64 logo of the app-list entry and waits up to two seconds for the
    /// stream. It applies the same 1 MiB and 2048-pixel limits and returns null on any failure.
    /// </summary>
    private static string? ReadPackageLogo(AppListEntry entry)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var stream = entry.DisplayInfo.GetLogo(new global::Windows.Foundation.Size(64, 64)).OpenReadAsync()
                .AsTask(cancellation.Token).GetAwaiter().GetResult();
            if (stream.Size > 1_048_576 || stream.Size == 0)
                return null;
            using var input = stream.AsStreamForRead();
            using var image = Image.FromStream(input, useEmbeddedColorManagement: false, validateImageData: true);
            if (image.Width > 2048 || image.Height > 2048)
                return null;
            using var bitmap = new Bitmap(64, 64);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.DrawImage(image, new Rectangle(0, 0, 64, 64));
            return EncodePng(bitmap);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a candidate for an executable path. The display name comes from FileDescription, or
    /// from the file name without extension when that is blank. For example, C:\Tools\foo.exe with
    /// no description becomes "foo", with aliases C:\Tools\foo.exe, foo.exe and foo. The candidate
    /// is merged into apps, and the merged result is returned.
    /// </summary>
    private static LocalApplicationIconCandidate AddCandidate(
        Dictionary<string, LocalApplicationIconCandidate> apps,
        string path,
        string? applicationUserModelId,
        LocalProcessIdentity? process = null)
    {
        path = Path.GetFullPath(path);
        var version = FileVersionInfo.GetVersionInfo(path);
        string displayName = version.FileDescription;
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = Path.GetFileNameWithoutExtension(path);
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            path,
            Path.GetFileName(path),
            Path.GetFileNameWithoutExtension(path)
        };
        // The AppUserModelId becomes an alias only when it has between 1 and 4096 characters.
        if (applicationUserModelId is not null && applicationUserModelId.Length is > 0 and <= 4096)
            aliases.Add(applicationUserModelId);
        IReadOnlyList<string> additionalNames = ApplicationIconLookup.LocalDisplayNames([
            version.FileDescription,
            version.ProductName,
            version.InternalName,
            version.OriginalFilename,
            Path.GetFileName(path),
            Path.GetFileNameWithoutExtension(path)
        ]);
        var candidate = new LocalApplicationIconCandidate(path, displayName, aliases.ToArray())
        {
            AdditionalDisplayNames = additionalNames
        };
        if (process is not null)
            candidate = ApplicationIconLookup.WithProcessDisplayNames(candidate, process);
        return ApplicationIconLookup.AddOrMerge(apps, candidate);
    }

    /// <summary>
    /// Combines the syntax rules in LocalExecutablePathSyntax with the file-system check, which
    /// requires an existing non-directory file.
    /// </summary>
    internal static bool IsAllowedLocalExecutable(string path) =>
        LocalExecutablePathSyntax.IsAllowed(path) && IsAllowedLocalPath(path, false);

    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetDriveType(string rootPathName);

    /// <summary>
    /// Screens the string first: a drive letter, ":\" at the start, no other colon, no forward
    /// slash, no NUL, and 4 to 4096 characters. "C:\" alone fails on length. It then requires drive
    /// type 3 and walks each segment from the root. No segment may be a reparse point, every
    /// segment but the last must be a directory, and the last must match the directory flag. A
    /// missing segment makes GetAttributes throw, which returns false.
    /// </summary>
    private static bool IsAllowedLocalPath(string path, bool directory)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 || path.Length < 4 ||
            !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.IndexOf(':', 2) >= 0 || path.Contains('/') || path.Contains('\0'))
        {
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            string? root = Path.GetPathRoot(full);
            if (root is null || GetDriveType(root) != 3)
                return false;
            var segments = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            string current = root;
            for (int i = 0; i < segments.Length; i++)
            {
                current = Path.Combine(current, segments[i]);
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    return false;
                if (i < segments.Length - 1 && (attributes & FileAttributes.Directory) == 0)
                    return false;
                if (i == segments.Length - 1 && ((attributes & FileAttributes.Directory) != 0) != directory)
                    return false;
            }
            return segments.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the path again, takes the icon associated with the file, and scales it onto a 64x64
    /// bitmap.
    /// </summary>
    private static string? ExtractPng(string path)
    {
        if (!IsAllowedLocalExecutable(path))
            return null;
        using var icon = Icon.ExtractAssociatedIcon(path);
        if (icon is null)
            return null;
        using var bitmap = new Bitmap(64, 64);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.DrawIcon(icon, new Rectangle(0, 0, 64, 64));
        return EncodePng(bitmap);
    }

    private static string? EncodePng(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        // The limit is 32 * 1024 = 32,768 bytes; a larger PNG yields null instead of a base64
        // string.
        return stream.Length <= 32 * 1024 ? Convert.ToBase64String(stream.ToArray()) : null;
    }
}
