/*
 * Mirrors an IWaveLinkClient's snapshots into a WaveLinkStateStore. The constructor subscribes to
 * SnapshotChanged and immediately applies the client's current snapshot, then each later event is
 * applied the same way. A Connected snapshot is serialized once into a Channels bridge response,
 * stored as both live and cached data, and then saved in the background. Connecting and
 * Disconnected snapshots only update the store's status. Dispose unsubscribes, and only its first
 * call has any effect.
 */
using WaveLinkControl.Core.Protocol;
using WaveLinkControl.Core.WaveLink;

namespace WaveLinkControl.Core.State;

public sealed class WaveLinkStateSynchronizer : IDisposable
{
    private readonly IWaveLinkClient _client;
    private readonly WaveLinkStateStore _store;
    private bool _disposed;

    public WaveLinkStateSynchronizer(IWaveLinkClient client, WaveLinkStateStore store)
    {
        _client = client;
        _store = store;
        _client.SnapshotChanged += OnSnapshotChanged;
        // Seeds the store with the current state so it does not have to wait for the first change
        // event.
        Apply(_client.Snapshot);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client.SnapshotChanged -= OnSnapshotChanged;
    }

    private void OnSnapshotChanged(object? sender, WaveLinkSnapshotChangedEventArgs args)
        => Apply(args.Snapshot);

    private void Apply(WaveLinkSnapshot snapshot)
    {
        // There is no default branch, so a connection state not listed here leaves the store
        // untouched.
        switch (snapshot.ConnectionState)
        {
            case WaveLinkConnectionState.Connected:
                PublishLiveSnapshot(snapshot);
                break;
            case WaveLinkConnectionState.Connecting:
                _store.MarkConnecting(snapshot.LastRetryAt);
                break;
            case WaveLinkConnectionState.Disconnected:
                _store.MarkDisconnected();
                break;
        }
    }

    private void PublishLiveSnapshot(WaveLinkSnapshot snapshot)
    {
        // Apply only calls this for Connected snapshots; this check applies the same condition.
        if (snapshot.ConnectionState != WaveLinkConnectionState.Connected)
        {
            return;
        }

        // The one element is reused for both the live and the cached slot, so both hold the same
        // response.
        var element = System.Text.Json.JsonSerializer.SerializeToElement(new BridgeResponse
        {
            Action = BridgeAction.Channels,
            Channels = snapshot.Channels.Select(ChannelSnapshot.FromChannel).ToArray(),
            InputDevices = snapshot.InputDevices,
            OutputDevices = snapshot.OutputDevices,
            ChannelMeters = snapshot.ChannelMeters,
            Success = true
        }, WireJson.Options);

        // Each of these two calls raises the store's Changed event, so one snapshot triggers two
        // notifications.
        _store.UpdateLive(element, snapshot.Channels.Count, snapshot.LastLiveSnapshotAt);
        _store.UpdateCached(element, snapshot.Channels.Count);
        // The save task is discarded, so this returns before the file is written and any exception
        // remains inside that task.
        _ = _store.SaveAsync();
    }
}
