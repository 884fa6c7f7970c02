/*
 * Checks the bridge state store, which keeps a live snapshot and a cached snapshot side by side.
 * It prefers the live one only while connected. The store can save itself to a directory and load
 * back into a new store as cached data.
 */
using System.Text.Json;
using WaveLinkControl.Core.State;

namespace WaveLinkControl.Core.Tests;

public sealed class WaveLinkStateStoreTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public async Task SavedSnapshotLoadsAsCachedInANewStore()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var first = new WaveLinkStateStore(directory);
        // Both snapshots are set with a channel count of 2, then written to the directory.
        first.UpdateLive(Json("""{"channels":[1,2]}"""), 2);
        first.UpdateCached(Json("""{"channels":[1,2]}"""), 2);
        await first.SaveAsync();

        var second = new WaveLinkStateStore(directory);
        // A store that has not loaded yet reports no snapshot source.
        Assert.Equal(BridgeSnapshotSource.None, second.GetRuntimeState().SnapshotSource);
        await second.LoadAsync();

        var state = second.GetRuntimeState();
        // After loading, nothing is live: the status is Disconnected, the live count is 0 and the
        // cached count is 2.
        Assert.Equal((BridgeSnapshotSource.Cached, WaveLinkConnectionStatus.Disconnected, 0, 2),
            (state.SnapshotSource, state.WaveLinkStatus, state.LiveChannelCount, state.CachedChannelCount));
        Assert.Equal("""{"channels":[1,2]}""", second.GetPreferredSnapshot()?.GetRawText());
    }

    [Fact]
    public void LiveIsPreferredOnlyWhileConnected()
    {
        var store = new WaveLinkStateStore();
        store.UpdateCached(Json("""{"cached":true}"""), 1);
        store.UpdateLive(Json("""{"live":true}"""), 3);
        Assert.Equal((BridgeSnapshotSource.Live, 3), (store.GetRuntimeState().SnapshotSource, store.GetRuntimeState().LiveChannelCount));
        Assert.Equal("""{"live":true}""", store.GetPreferredSnapshot()?.GetRawText());

        var retry = DateTimeOffset.UtcNow.AddSeconds(-5);
        // Marking the store as connecting drops the live count to 0 and records the retry time.
        // The preferred snapshot falls back to the cached one.
        store.MarkConnecting(retry);
        var state = store.GetRuntimeState();
        Assert.Equal((BridgeSnapshotSource.Cached, WaveLinkConnectionStatus.Connecting, 0, retry),
            (state.SnapshotSource, state.WaveLinkStatus, state.LiveChannelCount, state.LastWaveLinkRetryAt));
        Assert.Equal("""{"cached":true}""", store.GetPreferredSnapshot()?.GetRawText());
    }
}
