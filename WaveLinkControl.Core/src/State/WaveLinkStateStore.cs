/*
 * Holds the latest live and cached Wave Link snapshots as JSON, together with connection status,
 * channel counts and timestamps, behind one lock. Each mutator changes fields inside the lock and
 * raises Changed after leaving it, so handlers never run while the lock is held. GetRuntimeState
 * and GetPreferredSnapshot prefer live data only while Connected and otherwise fall back to the
 * cached copy. SaveAsync writes just the cached snapshot and count to bridge-state.json in the
 * optional directory, and LoadAsync feeds that file back through UpdateCached; both do nothing
 * when no directory is set.
 */
using System.Text.Json;

namespace WaveLinkControl.Core.State;

public sealed class WaveLinkStateStore
{
    /// <summary>
    /// Guards the mutable fields below; _persistenceDirectory is readonly and is read without it.
    /// </summary>
    private readonly object _gate = new();
    private readonly string? _persistenceDirectory;
    private WaveLinkConnectionStatus _status = WaveLinkConnectionStatus.Disconnected;
    /// <summary>
    /// Both snapshots are stored as clones, so they stay valid after the caller's JsonDocument is
    /// disposed.
    /// </summary>
    private JsonElement? _liveSnapshot;
    private JsonElement? _cachedSnapshot;
    private int _liveChannelCount;
    private int _cachedChannelCount;
    private DateTimeOffset? _lastLiveSnapshotAt;
    private DateTimeOffset? _lastRetryAt;

    public WaveLinkStateStore(string? persistenceDirectory = null)
    {
        _persistenceDirectory = persistenceDirectory;
    }

    /// <summary>
    /// Raised with EventArgs.Empty after every mutation; handlers must query the store to learn
    /// what changed.
    /// </summary>
    public event EventHandler? Changed;

    public void MarkConnecting(DateTimeOffset? retryAt = null)
    {
        lock (_gate)
        {
            _status = WaveLinkConnectionStatus.Connecting;
            // A null retryAt records the current UTC time as the retry moment.
            _lastRetryAt = retryAt ?? DateTimeOffset.UtcNow;
        }

        OnChanged();
    }

    public void MarkDisconnected()
    {
        lock (_gate)
        {
            // The live snapshot is kept, but GetRuntimeState stops reporting it as Live once the
            // status is no longer Connected.
            _status = WaveLinkConnectionStatus.Disconnected;
        }

        OnChanged();
    }

    public void UpdateLive(JsonElement snapshot, int channelCount, DateTimeOffset? observedAt = null)
    {
        // Cloned before taking the lock so the copy work does not extend the time the lock is
        // held.
        var clone = snapshot.Clone();
        lock (_gate)
        {
            _liveSnapshot = clone;
            // Negative counts are clamped, so -3 is stored as 0.
            _liveChannelCount = Math.Max(0, channelCount);
            _status = WaveLinkConnectionStatus.Connected;
            _lastLiveSnapshotAt = observedAt ?? DateTimeOffset.UtcNow;
        }

        OnChanged();
    }

    public void UpdateCached(JsonElement snapshot, int channelCount)
    {
        lock (_gate)
        {
            _cachedSnapshot = snapshot.Clone();
            _cachedChannelCount = Math.Max(0, channelCount);
        }

        OnChanged();
    }

    public BridgeRuntimeState GetRuntimeState()
    {
        lock (_gate)
        {
            // Live requires both Connected status and a live snapshot; for example, Disconnected
            // with both snapshots present yields Cached.
            var source = _status == WaveLinkConnectionStatus.Connected && _liveSnapshot is not null
                ? BridgeSnapshotSource.Live
                : _cachedSnapshot is not null
                    ? BridgeSnapshotSource.Cached
                    : BridgeSnapshotSource.None;

            return new BridgeRuntimeState(
                _status,
                source,
                source == BridgeSnapshotSource.Live ? _liveChannelCount : 0,
                _cachedChannelCount,
                _lastLiveSnapshotAt,
                _lastRetryAt,
                DateTimeOffset.UtcNow);
        }
    }

    public JsonElement? GetPreferredSnapshot()
    {
        lock (_gate)
        {
            var value = _status == WaveLinkConnectionStatus.Connected ? _liveSnapshot : _cachedSnapshot;
            // If the status is Connected but no live snapshot exists yet, this falls back to the
            // cached one.
            value ??= _cachedSnapshot;
            return value?.Clone();
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_persistenceDirectory))
        {
            return;
        }

        PersistedState state;
        lock (_gate)
        {
            // Only the raw text is captured under the lock; the file work below runs without it.
            state = new PersistedState(_cachedSnapshot?.GetRawText(), _cachedChannelCount);
        }

        Directory.CreateDirectory(_persistenceDirectory);
        var destination = Path.Combine(_persistenceDirectory, "bridge-state.json");
        // Each save writes to a uniquely named temporary file and then moves it over the
        // destination, so overlapping saves do not share a temporary path.
        var temporary = Path.Combine(_persistenceDirectory, $".bridge-state-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(state),
                cancellationToken).ConfigureAwait(false);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when the write or move failed or was cancelled; after a
            // successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_persistenceDirectory))
        {
            return;
        }

        var path = Path.Combine(_persistenceDirectory, "bridge-state.json");
        if (!File.Exists(path))
        {
            return;
        }

        var payload = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        // A payload of the literal JSON null yields a null state, which the check below treats as
        // nothing to load.
        var state = JsonSerializer.Deserialize<PersistedState>(payload);
        var snapshotJson = state?.SnapshotJson;
        if (!string.IsNullOrEmpty(snapshotJson))
        {
            using var document = JsonDocument.Parse(snapshotJson);
            // Only cached data is restored; the connection status stays as it was, and Changed is
            // raised through UpdateCached.
            UpdateCached(document.RootElement, state!.ChannelCount);
        }
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private sealed record PersistedState(string? SnapshotJson, int ChannelCount);
}
