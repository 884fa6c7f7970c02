using WaveLinkControl.Core.WaveLink;
using WaveLinkStandIn;

namespace WaveLinkControl.Core.Tests;

/// <summary>A Wave Link stand-in on a free loopback port and a real client pointed at it.</summary>
internal sealed class StandInFixture : IAsyncDisposable
{
    public StandInFixture()
    {
        // The lambda reads Server.Port each time it is called, so after Restart the same client
        // dials the new server's port.
        Client = new WaveLinkClient(() => new Uri($"ws://127.0.0.1:{Server.Port}"));
        Restart();
    }

    public WaveLinkStandInServer Server { get; private set; } = null!;
    public WaveLinkClient Client { get; }

    public void Restart()
    {
        // A fresh server is built from mixer-state.json in the test output folder on every call,
        // so a restart begins from the saved state again. The old server is not disposed here.
        Server = new WaveLinkStandInServer(WaveLinkStandInServer.LoadState(Path.Combine(AppContext.BaseDirectory, "mixer-state.json")));
        Server.Start(0);
    }

    public static async Task<StandInFixture> ConnectedAsync()
    {
        var fixture = new StandInFixture();
        await fixture.Client.StartAsync();
        await WaitFor(() => fixture.Client.ConnectionState == WaveLinkConnectionState.Connected);
        return fixture;
    }

    /// <summary>
    /// Checks the condition every 25 ms and throws TimeoutException once the deadline has passed. A
    /// condition that is already true returns at once.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(25);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the server, so its socket closes while the server is still
        // up.
        await Client.DisposeAsync();
        await Server.DisposeAsync();
    }
}
