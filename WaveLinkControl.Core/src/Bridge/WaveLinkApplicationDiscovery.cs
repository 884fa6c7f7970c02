/*
 * Tracks which applications Wave Link knows about and merges them into one list for the bridge.
 * Apps come from the client's channel snapshot, from recent "focusedAppChanged" notifications, and
 * from optional running and installed candidate providers. Every piece of mutable state is guarded
 * by gate. Each change in connection state clears the recent entries and bumps a generation
 * counter. The focus subscription and icon prewarming started for a connection drop their results
 * if the generation has moved on by the time they finish.
 */
using System.Globalization;
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.WaveLink;

namespace WaveLinkControl.Core.Bridge;

public sealed class WaveLinkApplicationDiscovery : IApplicationDiscovery, IDisposable
{
    /// <summary>
    /// Caps the number of focus-observed entries kept in applications; when an insert exceeds it,
    /// the oldest ObservedAt is evicted first.
    /// </summary>
    public const int MaximumApplications = 64;
    /// <summary>
    /// A focus-observed entry counts as expired once its age reaches this value. Prune removes it
    /// at age greater than or equal to 10 minutes, and ObservedApplicationCount ignores it by the
    /// same rule.
    /// </summary>
    public static readonly TimeSpan ApplicationLifetime = TimeSpan.FromMinutes(10);

    private readonly IWaveLinkClient client;
    private readonly IBridgeLogger logger;
    private readonly TimeProvider clock;
    private readonly IApplicationIconProvider? icons;
    private readonly IRunningApplicationCandidates? running;
    private readonly IRunningApplicationCandidates? installed;
    private readonly object gate = new();
    /// <summary>
    /// Apps reported by focus notifications, keyed by id with case-sensitive matching and stamped
    /// with the time last seen. A repeat notification overwrites the entry and refreshes its
    /// timestamp.
    /// </summary>
    private readonly Dictionary<string, (MacApplicationSnapshot Application, DateTimeOffset ObservedAt)> applications =
        new(StringComparer.Ordinal);
    private bool connected;
    /// <summary>
    /// Set only after the focus subscription call succeeds for the current generation. It selects
    /// which empty-list message GetSnapshot returns.
    /// </summary>
    private bool subscribed;
    private bool disposed;
    /// <summary>
    /// Incremented on every connection change and on Dispose. Async work captures the value it
    /// started under and exits if the value differs when it resumes.
    /// </summary>
    private long generation;
    /// <summary>
    /// Time of the last logged observation status, used to throttle those log lines to one per 5
    /// seconds.
    /// </summary>
    private DateTimeOffset? lastObservationLog;
    private int focusNotificationCount;
    private int emptyFocusNotificationCount;
    private int malformedFocusNotificationCount;

    public WaveLinkApplicationDiscovery(
        IWaveLinkClient client,
        IBridgeLogger? logger = null,
        TimeProvider? clock = null,
        IApplicationIconProvider? icons = null,
        IRunningApplicationCandidates? running = null,
        IRunningApplicationCandidates? installed = null)
    {
        this.client = client;
        this.logger = logger ?? NullBridgeLogger.Instance;
        this.clock = clock ?? TimeProvider.System;
        this.icons = icons;
        this.running = running;
        this.installed = installed;
        client.SnapshotChanged += OnSnapshotChanged;
        client.NotificationReceived += OnNotification;
        // Replays the client's current snapshot so an already-connected client starts subscribing
        // at once. A disconnected snapshot is a no-op because connected starts false.
        OnSnapshotChanged(client, new(client.Snapshot));
    }

    public int ObservedApplicationCount
    {
        get
        {
            lock (gate)
            {
                var now = clock.GetUtcNow();
                // Counts distinct ids across valid channel apps and unexpired focus entries
                // without pruning the dictionary. Log reaches this getter while already holding
                // gate, which works because lock is re-entrant.
                if (disposed || !connected)
                    return 0;
                return client.Snapshot.Channels
                    .SelectMany(channel => channel.Apps)
                    .Where(ValidApplication)
                    .Select(app => app.Id)
                    .Concat(applications.Values.Where(entry => now - entry.ObservedAt < ApplicationLifetime).Select(entry => entry.Application.Id))
                    .Distinct(StringComparer.Ordinal)
                    .Count();
            }
        }
    }

    public ApplicationDiscoverySnapshot GetSnapshot()
    {
        lock (gate)
        {
            // Pruning first keeps expired focus entries out of the merged list.
            Prune();
            if (!connected)
                return new([], "Wave Link is not connected");

            var upstream = client.Snapshot.Channels
                .SelectMany(channel => channel.Apps)
                .Where(ValidApplication)
                .ToArray();
            // Channel apps are concatenated before focus entries, so when both carry the same id
            // the grouping keeps the channel app. The result is sorted by name, ignoring case,
            // then by id, and capped at 256.
            var applications = upstream
                .Select(app => new MacApplicationSnapshot(app.Id, app.Name, app.IconData))
                .Concat(this.applications.Values.Select(entry => entry.Application))
                .GroupBy(app => app.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(app => app.Id, StringComparer.Ordinal)
                .Take(256)
                .ToArray();
            if (running is not null)
            {
                // A candidate is skipped if its id matches, ignoring case, any name or id already
                // listed. For example, a candidate with id "Spotify" is dropped when a channel app
                // is named "spotify".
                var upstreamNames = applications
                    .Select(app => app.Name)
                    .Concat(applications.Select(app => app.Id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                applications = applications
                    .Concat(running.GetCandidates().Where(app => !upstreamNames.Contains(app.Id)))
                    .OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(app => app.Id, StringComparer.Ordinal)
                    .Take(256)
                    .ToArray();
            }
            if (installed is not null)
            {
                var names = applications
                    .Select(app => app.Name)
                    .Concat(applications.Select(app => app.Id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Installed candidates are merged after running ones, so they are checked against
                // a set that already includes the running candidates, and the 256 cap applies
                // again.
                applications = applications
                    .Concat(installed.GetCandidates().Where(app => !names.Contains(app.Id)))
                    .OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(app => app.Id, StringComparer.Ordinal)
                    .Take(256)
                    .ToArray();
            }
            // With a running provider present, an empty list is blamed on discovery still scanning
            // rather than on Wave Link.
            if (applications.Length == 0 && running is not null)
                return new(
                    [],
                    "No applications are available yet. Open an app on your PC and refresh. Windows discovery may still be scanning.");
            if (applications.Length == 0)
                return new(
                    [],
                    subscribed
                        ? "No apps have been reported by Wave Link. Focus the app on your PC, then refresh. Windows lists known channel apps and recently reported apps, not every installed or running app."
                        : "Wave Link has not reported any apps. Reconnect Wave Link and try again. Windows lists known channel apps and recently reported apps, not every installed or running app.");

            // Only the first non-blank icon per id from the channel apps is used.
            var upstreamIcons = upstream
                .Where(app => !string.IsNullOrWhiteSpace(app.IconData))
                .GroupBy(app => app.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().IconData!, StringComparer.Ordinal);
            var resolved = applications
                .Select(application =>
                {
                    // An upstream icon wins. Otherwise the icon provider is asked by id and name,
                    // and with no provider the icon becomes null, replacing any icon the entry
                    // already carried.
                    var icon = upstreamIcons.GetValueOrDefault(application.Id) ?? icons?.GetIconData(application.Id, application.Name);
                    return application with { IconData = icon };
                })
                .OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(app => app.Id, StringComparer.Ordinal)
                .ToArray();
            return new(resolved, null);
        }
    }

    /// <summary>
    /// Both providers prepare concurrently, and an absent provider contributes an already-completed
    /// task.
    /// </summary>
    public Task PrepareAsync(CancellationToken cancellationToken) =>
        Task.WhenAll(
            running?.PrepareAsync(cancellationToken) ?? Task.CompletedTask,
            installed?.PrepareAsync(cancellationToken) ?? Task.CompletedTask);

    public Task WaitForIconsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        icons?.WaitForPendingAsync(timeout, cancellationToken) ?? Task.CompletedTask;

    public bool IsCurrent(string id)
    {
        lock (gate)
        {
            // The disposed and connected checks come before pruning, so a disconnected instance
            // answers false even for candidate ids.
            if (disposed || !connected)
                return false;
            Prune();
            if (client.Snapshot.Channels.SelectMany(channel => channel.Apps).Any(app => ValidApplication(app) && app.Id == id))
                return true;
            if (applications.ContainsKey(id))
                return true;
        }
        // Candidate providers are queried after the lock is released, so gate is not held during
        // those calls.
        return running?.IsCurrent(id) == true || installed?.IsCurrent(id) == true;
    }

    public IReadOnlyList<ObservedApplicationIdentity> GetObservedIdentities()
    {
        lock (gate)
        {
            Prune();
            if (!connected || disposed)
                return [];
            // Channel apps are marked Assigned and focus entries are marked Focus. The lists are
            // not deduplicated, so an id in both appears twice, and the output is capped at 512.
            return client.Snapshot.Channels
                .SelectMany(channel => channel.Apps)
                .Where(ValidApplication)
                .Select(app => new ObservedApplicationIdentity(app.Id, app.Name, Assigned: true, Focus: false))
                .Concat(applications.Values.Select(entry => new ObservedApplicationIdentity(
                    entry.Application.Id,
                    entry.Application.Name,
                    Assigned: false,
                    Focus: true)))
                .Take(512)
                .ToArray();
        }
    }

    private void OnSnapshotChanged(object? sender, WaveLinkSnapshotChangedEventArgs arguments)
    {
        long currentGeneration;
        lock (gate)
        {
            var next = arguments.Snapshot.ConnectionState == WaveLinkConnectionState.Connected;
            // Only a change between connected and not connected resets state. Repeated snapshots
            // with the same state return here.
            if (disposed || connected == next)
                return;
            connected = next;
            subscribed = false;
            applications.Clear();
            focusNotificationCount =
                emptyFocusNotificationCount =
                    malformedFocusNotificationCount = 0;
            currentGeneration = ++generation;
            if (!connected)
                return;
        }

        // Both tasks are started outside the lock and not awaited; they recheck the captured
        // generation before touching state.
        _ = SubscribeAsync(currentGeneration);
        // Task.Run moves the prepare work off the thread that raised the event.
        _ = Task.Run(() => PrewarmIconsAsync(currentGeneration));
    }

    private async Task PrewarmIconsAsync(long currentGeneration)
    {
        try
        {
            // Runs up to three rounds of preparing providers and building a snapshot. The snapshot
            // is discarded and is built for its side effect of asking the icon provider for every
            // listed app.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                await PrepareAsync(CancellationToken.None).ConfigureAwait(false);
                lock (gate)
                {
                    if (disposed || !connected || generation != currentGeneration)
                        return;
                    _ = GetSnapshot();
                }
            }
        }
        catch
        {
        }
    }

    private async Task SubscribeAsync(long currentGeneration)
    {
        try
        {
            await client.SetFocusedApplicationSubscriptionAsync(true).ConfigureAwait(false);
            lock (gate)
            {
                // If the connection dropped or changed while the call was pending, the success is
                // ignored and nothing is logged.
                if (disposed || !connected || generation != currentGeneration)
                    return;
                subscribed = true;
            }
            Log("subscribed");
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                // A failure for the current generation clears focus entries even if the connection
                // is still up. RPC rejections are logged separately from other failures.
                if (disposed || generation != currentGeneration)
                    return;
                subscribed = false;
                applications.Clear();
            }
            Log(ex is WaveLinkRpcException ? "subscription_rejected" : "subscription_failed");
        }
    }

    /// <summary>
    /// Id must be non-blank and at most 4096 characters; name must be non-blank and at most 256
    /// characters. The same limits apply to focus notifications.
    /// </summary>
    private static bool ValidApplication(ChannelApp app) =>
        !string.IsNullOrWhiteSpace(app.Id) &&
        app.Id.Length <= 4096 &&
        !string.IsNullOrWhiteSpace(app.Name) &&
        app.Name.Length <= 256;

    private void OnNotification(object? sender, WaveLinkNotificationEventArgs arguments)
    {
        if (arguments.Method != "focusedAppChanged")
            return;
        var root = arguments.Parameters;
        string status;
        lock (gate)
        {
            // Notifications arriving while disconnected are not counted or logged.
            if (disposed || !connected)
                return;
            focusNotificationCount++;
            // The parameters must be a JSON object with string "id" and "name"; anything else
            // counts as malformed.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !root.TryGetProperty("id", out var idElement) || idElement.ValueKind != System.Text.Json.JsonValueKind.String ||
                !root.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                malformedFocusNotificationCount++;
                status = "focus_malformed";
            }
            else
            {
                var id = idElement.GetString();
                var name = nameElement.GetString();
                // Blank strings count as empty, not malformed, while oversized ones count as
                // malformed.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
                {
                    emptyFocusNotificationCount++;
                    status = "focus_empty";
                }
                else if (id.Length > 4096 || name.Length > 256)
                {
                    malformedFocusNotificationCount++;
                    status = "focus_malformed";
                }
                else
                {
                    Prune();
                    applications[id] = (new MacApplicationSnapshot(id, name, null), clock.GetUtcNow());
                    // For example, with 64 entries a new id makes 65, so the single oldest entry
                    // is removed. Refreshing an existing id does not grow the count.
                    while (applications.Count > MaximumApplications)
                        applications.Remove(applications.MinBy(entry => entry.Value.ObservedAt).Key);
                    status = "application_observed";
                }
            }
        }
        // Logging happens outside the lock; Log takes gate itself to read the counters.
        Log(status);
    }

    private void Prune()
    {
        var cutoff = clock.GetUtcNow() - ApplicationLifetime;
        // Keys are copied to an array first, since removing from a Dictionary while enumerating it
        // is not allowed.
        foreach (var id in applications.Where(entry => entry.Value.ObservedAt <= cutoff).Select(entry => entry.Key).ToArray())
            applications.Remove(id);
    }

    private void Log(string status)
    {
        Dictionary<string, string> fields;
        lock (gate)
        {
            var now = clock.GetUtcNow();
            // Observation statuses are dropped if one was logged under 5 seconds ago, though the
            // counters still advance. Subscription statuses are always logged and do not reset the
            // throttle.
            if (status is "application_observed" or "focus_empty" or "focus_malformed")
            {
                if (
                    lastObservationLog is { } last
                    && now - last < TimeSpan.FromSeconds(5))
                    return;
                lastObservationLog = now;
            }
            fields = new()
            {
                ["source"] = "upstreamObserved",
                ["status"] = status,
                ["applicationCount"] =
                    ObservedApplicationCount.ToString(CultureInfo.InvariantCulture),
                ["recentApplicationCount"] = applications.Count.ToString(CultureInfo.InvariantCulture),
                ["assignedApplicationCount"] = client.Snapshot.Channels.SelectMany(channel => channel.Apps)
                    .Where(ValidApplication)
                    .Select(app => app.Id)
                    .Distinct(StringComparer.Ordinal)
                    .Count()
                    .ToString(CultureInfo.InvariantCulture),
                ["focusNotificationCount"] = focusNotificationCount.ToString(CultureInfo.InvariantCulture),
                ["emptyFocusNotificationCount"] = emptyFocusNotificationCount.ToString(CultureInfo.InvariantCulture),
                ["malformedFocusNotificationCount"] = malformedFocusNotificationCount.ToString(CultureInfo.InvariantCulture)
            };
        }
        // The logger is called after the lock is released, with fields captured while it was held.
        logger.Info("bridge.applications", "Wave Link application discovery status.", fields);
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            // Bumping the generation makes any pending subscription or prewarm task exit without
            // changing state. Handlers already running see disposed and return.
            generation++;
            applications.Clear();
        }
        client.SnapshotChanged -= OnSnapshotChanged;
        client.NotificationReceived -= OnNotification;
    }
}
