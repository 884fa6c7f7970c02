/*
 * Hands out cached base64 PNG icons by application id while resolving misses on a single
 * background worker. GetIconData answers from the dictionary under one lock. On a miss or an
 * expired entry it adds the id to a pending set and a queue, and starts Drain if no worker is
 * running. Drain dequeues one item at a time, calls the source outside the lock, validates the
 * result, stores it with a lifetime, tallies outcome counters, then logs and raises Changed.
 * Dispose marks the cache disposed and empties every collection, after which GetIconData returns
 * null and the worker stops at its next lock.
 */
namespace WaveLinkControl.Core.Bridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Caches local application icon resolution while bounding worker threads,
/// queued identity payloads, and cached PNG storage.
/// </summary>
public sealed class ApplicationIconCache(IApplicationIconSource source, IBridgeLogger? logger = null, TimeProvider? clock = null) : IApplicationIconProvider, IDisposable
{
    /// <summary>
    /// Cap on stored entries; once exceeded, the entry with the oldest StoredAt is evicted, so
    /// storing a 257th id leaves 256.
    /// </summary>
    public const int MaximumEntries = 256;
    /// <summary>
    /// Cap on ids awaiting resolution; while 256 are pending, further new ids are not queued and
    /// simply return null until the pending set shrinks.
    /// </summary>
    public const int MaximumPending = 256;
    public const int MaximumEncodedImageLength = 65_536;
    public static readonly TimeSpan PositiveLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A failed or rejected lookup is cached as null for this shorter time, so a missing icon is
    /// retried after one minute instead of fifteen.
    /// </summary>
    public static readonly TimeSpan NegativeLifetime = TimeSpan.FromMinutes(1);
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly HashSet<string> pending = new(StringComparer.Ordinal);
    private readonly Queue<(string Id, string Name)> queue = new();
    private readonly object gate = new();
    private readonly IApplicationIconSource source = source;
    private readonly IBridgeLogger logger = logger ?? NullBridgeLogger.Instance;
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Task handed to waiters; unlike worker it is not cleared when the worker exits, so it stays
    /// awaitable after a run ends.
    /// </summary>
    private Task lastWorker = Task.CompletedTask;
    /// <summary>
    /// Non-null only while Drain runs; Drain sets it back to null under the lock when the queue is
    /// empty, letting the next miss start a new worker.
    /// </summary>
    private Task? worker;
    private bool disposed;
    /// <summary>
    /// Time of the last emitted log record, used to throttle LogCounts to one record per five
    /// seconds.
    /// </summary>
    private DateTimeOffset? lastDiagnostic;
    private int resolvedSinceDiagnostic;
    private int unresolvedSinceDiagnostic;
    private readonly Dictionary<string, int> reasonCounts = new(StringComparer.Ordinal);

    /// <summary>Raised after a resolved icon is stored.</summary>
    public event EventHandler? Changed;

    /// <summary>Returns a cached PNG and queues an identity-keyed extraction.</summary>
    /// <remarks>
    /// <see cref="Changed"/> runs on a background worker and can coincide
    /// with Dispose.
    /// </remarks>
    public string? GetIconData(string applicationId, string applicationName)
    {
        // Blank or oversized inputs are rejected before taking the lock and are never queued.
        if (string.IsNullOrWhiteSpace(applicationId)
            || applicationId.Length > 4096
            || string.IsNullOrWhiteSpace(applicationName)
            || applicationName.Length > 256)
        {
            return null;
        }
        lock (this.gate)
        {
            if (this.disposed)
            {
                return null;
            }
            var now = this.clock.GetUtcNow();
            // An expired entry is not returned; it falls through and is queued again, and the old
            // entry stays until the new result overwrites it.
            if (this.entries.TryGetValue(applicationId, out var entry) && entry.ExpiresAt > now)
            {
                return entry.IconData;
            }
            // The count check runs first so Add is skipped at the cap; Add returning false means
            // the id is already queued, so it is not enqueued twice.
            if (this.pending.Count < MaximumPending && this.pending.Add(applicationId))
            {
                this.queue.Enqueue((applicationId, applicationName));
                this.worker ??= Task.Run(this.Drain);
                this.lastWorker = this.worker;
            }
        }
        return null;
    }
    /// <summary>
    /// Waits for the current queue to settle; a timeout is ignored.
    /// </summary>
    public async Task WaitForPendingAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            // A timeout just ends the wait; cancellation still throws.
            await this.WhenIdleAsync().WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
    }
    /// <summary>Returns the most recently started worker.</summary>
    public Task WhenIdleAsync()
    {
        lock (this.gate)
        {
            return this.lastWorker;
        }
    }
    private void Drain()
    {
        var resolved = false;
        while (true)
        {
            (string Id, string Name) item;
            lock (this.gate)
            {
                // Clearing worker in the same locked block as the empty check means an enqueue
                // cannot slip in between and be left without a worker.
                if (this.disposed || this.queue.Count == 0)
                {
                    this.worker = null;
                    break;
                }
                item = this.queue.Dequeue();
            }
            string? icon = null;
            // Default kept when the source throws: no icon, outcome extractionFailed, with the
            // identifier class still computed.
            ApplicationIconResolution resolution = new(
                null,
                "extractionFailed",
                "none",
                ApplicationIconLookup.ClassifyIdentifier(item.Id));
            try
            {
                // A source with diagnostics supplies outcome, match source and reason; a plain
                // source gets outcome unknown, which the tally below counts as matched.
                resolution = this.source is IApplicationIconDiagnosticSource diagnostics
                    ? diagnostics.ResolveWithDiagnostics(item.Id, item.Name)
                    : new ApplicationIconResolution(
                        this.source.ResolveIcon(item.Id, item.Name),
                        "unknown",
                        "none",
                        ApplicationIconLookup.ClassifyIdentifier(item.Id));
                icon = resolution.IconData;
            }
            catch
            {
            }
            // Whatever the source returned, only strings passing the PNG check are cached;
            // anything else is stored as a negative entry.
            if (!IsPngData(icon))
            {
                icon = null;
            }
            lock (this.gate)
            {
                this.pending.Remove(item.Id);
                if (this.disposed)
                {
                    // After disposal nothing is stored; the next loop iteration sees the flag and
                    // exits.
                    continue;
                }
                var stored = this.clock.GetUtcNow();
                // For example, an icon stored at time T expires at T plus 15 minutes, while a null
                // result expires at T plus 1 minute.
                this.entries[item.Id] = new Entry(icon, stored + (icon is null ? NegativeLifetime : PositiveLifetime), stored);
                while (this.entries.Count > MaximumEntries)
                {
                    this.entries.Remove(this.entries.MinBy(entry => entry.Value.StoredAt).Key);
                }
                if (icon is null)
                {
                    this.unresolvedSinceDiagnostic++;
                }
                else
                {
                    this.resolvedSinceDiagnostic++;
                    resolved = true;
                }
                // Every stored result increments one outcome key, one match-source key and one
                // identifier-class key; a result with an icon also gets a terminal key, and each
                // of the four listed reasons adds one more.
                string reasonKey = resolution.Outcome switch
                {
                    "noCatalogMatch" => "iconNoCatalogMatchCount",
                    "ambiguous" => "iconAmbiguousMatchCount",
                    "pathRejected" => "iconPathRejectedCount",
                    "invalidInput" => "iconInvalidInputCount",
                    "extractionFailed" => "iconExtractionFailedCount",
                    _ => "iconMatchedCount"
                };
                this.IncrementReason(reasonKey);
                if (icon is not null)
                {
                    var terminalKey = resolution.Outcome switch
                    {
                        "resolvedPackage" => "iconPackageResolvedCount",
                        "resolvedShell" => "iconShellResolvedCount",
                        _ => "iconExecutableResolvedCount"
                    };
                    this.IncrementReason(terminalKey);
                }
                var sourceKey = resolution.MatchSource switch
                {
                    "alias" => "iconAliasMatchCount",
                    "displayName" => "iconDisplayNameMatchCount",
                    "normalizedName" => "iconNormalizedNameMatchCount",
                    _ => "iconNoMatchCount"
                };
                this.IncrementReason(sourceKey);
                switch (resolution.Reason)
                {
                    case "emptyCatalog": this.IncrementReason("iconEmptyCatalogCount"); break;
                    case "nameAbsent": this.IncrementReason("iconNameAbsentCount"); break;
                    case "multipleCandidates": this.IncrementReason("iconMultipleCandidatesCount"); break;
                    case "packageExtractionFailed": this.IncrementReason("iconPackageExtractionFailedCount"); break;
                }
                // Counts ids that equal the display name, ignoring case.
                if (string.Equals(item.Id, item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    this.IncrementReason("iconIdEqualsNameCount");
                }
                this.IncrementReason(resolution.IdentifierClass switch
                {
                    "localPath" => "iconIdLocalPathCount",
                    "aumid" => "iconIdAumidCount",
                    "executableName" => "iconIdExecutableNameCount",
                    "unsafe" => "iconIdUnsafeCount",
                    _ => "iconIdOpaqueCount"
                });
            }
        }
        this.LogCounts();
        if (resolved)
        {
            lock (this.gate)
            {
                if (this.disposed)
                {
                    return;
                }
            }
            try
            {
                // Raised at most once per drain run, only if at least one icon resolved, and
                // outside the lock; handler exceptions are swallowed so the worker ends normally.
                this.Changed?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
            }
        }
    }
    /// <summary>Accepts only a bounded, well-formed PNG from untrusted input.</summary>
    private static bool IsPngData(string? icon)
    {
        if (string.IsNullOrWhiteSpace(icon) || icon.Length > MaximumEncodedImageLength)
        {
            return false;
        }
        try
        {
            var data = Convert.FromBase64String(icon);
            // Only the first eight decoded bytes are compared against a fixed signature; the rest
            // of the image is not parsed.
            return data.Length >= 8
                && data.AsSpan(0, 8).SequenceEqual(new byte[] {137, 80, 78, 71, 13, 10, 26, 10});
        }
        catch (FormatException)
        {
            return false;
        }
    }
    private void LogCounts()
    {
        IReadOnlyDictionary<string, int> catalogCounts = new Dictionary<string, int>();
        if (this.source is IApplicationIconDiagnosticSource diagnostics)
        {
            // Catalog counts are read before taking the lock; a throwing source leaves the map
            // empty.
            try { catalogCounts = diagnostics.CatalogCounts; }
            catch { }
        }

        Dictionary<string, string> fields;
        lock (this.gate)
        {
            var now = this.clock.GetUtcNow();
            // When throttled, the method returns before clearing anything, so counters keep
            // accumulating into the next emitted record.
            if (this.disposed || this.lastDiagnostic is { } last && now - last < TimeSpan.FromSeconds(5))
            {
                return;
            }
            this.lastDiagnostic = now;
            fields = new Dictionary<string, string>
            {
                ["source"] = "windows_local_catalog",
                ["cacheEntryCount"] = this.entries.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["appsWithCachedIcons"] = this.entries.Count(entry => entry.Value.IconData is not null).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["iconsResolved"] = this.resolvedSinceDiagnostic.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["iconsUnresolved"] = this.unresolvedSinceDiagnostic.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            foreach (var entry in this.reasonCounts)
            {
                fields[entry.Key] = entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            this.reasonCounts.Clear();
            // Catalog counts are written after the reason counts, so a catalog key that matches a
            // tallied key replaces its value.
            foreach (var entry in catalogCounts)
            {
                fields[entry.Key] = entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            this.resolvedSinceDiagnostic = 0;
            this.unresolvedSinceDiagnostic = 0;
        }
        this.logger.Info("bridge.applicationIcons", "Windows application icon resolution counts.", fields);
    }

    private void IncrementReason(string key) =>
        this.reasonCounts[key] = this.reasonCounts.GetValueOrDefault(key) + 1;
    public void Dispose()
    {
        lock (this.gate)
        {
            // Does not wait for a running worker; the worker sees the flag at its next lock and
            // exits without storing.
            this.disposed = true;
            this.queue.Clear();
            this.pending.Clear();
            this.entries.Clear();
        }
    }
    private sealed record Entry(string? IconData, DateTimeOffset ExpiresAt, DateTimeOffset StoredAt);
}
