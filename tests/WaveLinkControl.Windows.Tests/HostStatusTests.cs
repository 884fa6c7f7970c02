/*
 * Checks how HostStatusPresentation turns a HostStatus into guidance text and into one line per
 * part.
 */
using WaveLinkControl.Windows.Hosting;

namespace WaveLinkControl.Windows.Tests;

public sealed class HostStatusTests
{
    /// <summary>
    /// The defaults describe a fully healthy host: process running, connected, bridge and
    /// advertising on, one client, port 58964.
    /// </summary>
    private static HostStatus Status(bool running = true, bool connected = true, bool bridge = true, bool advertising = true, int clients = 1, ushort? port = 58964) =>
        new(running, connected, bridge, advertising, clients, port, "Ready", DateTimeOffset.UtcNow);

    [Fact]
    public void GuidancePointsAtTheEarliestBrokenLink()
    {
        // Guidance follows the chain process, connection, bridge, discovery, clients, and names
        // the first link that is down. Later links are ignored here, which is why several flags
        // are cleared at once.
        Assert.StartsWith("Open Wave Link.", HostStatusPresentation.Create(Status(running: false, connected: false, bridge: false)).Guidance);
        Assert.StartsWith("Keep Wave Link open.", HostStatusPresentation.Create(Status(connected: false, bridge: false)).Guidance);
        Assert.StartsWith("The LAN bridge is stopped.", HostStatusPresentation.Create(Status(bridge: false, advertising: false)).Guidance);
        Assert.StartsWith("The LAN bridge is listening, but local discovery", HostStatusPresentation.Create(Status(advertising: false, clients: 0)).Guidance);
        Assert.StartsWith("On iPhone, tap Check Again", HostStatusPresentation.Create(Status(clients: 0)).Guidance);
        Assert.Equal("A controller is connected to the LAN bridge.", HostStatusPresentation.Create(Status()).Guidance);
    }

    [Fact]
    public void TheSixLinesDescribeEachPart()
    {
        var stopped = HostStatusPresentation.Create(Status(running: false, connected: false, bridge: false, clients: 0));
        // When the bridge is stopped, discovery is reported as unavailable. Zero takes the plural
        // "connections".
        Assert.Equal(("Not running", "Disconnected; Wave Link is not running", "Stopped", "Unavailable while the LAN bridge is stopped", "0 controller connections"),
            (stopped.WaveLinkProcess, stopped.WaveLinkConnection, stopped.LanBridge, stopped.Discovery, stopped.ControllerConnections));
        // A running bridge with no port reads "port unavailable". One client takes the singular
        // "connection".
        var ready = HostStatusPresentation.Create(Status(port: null));
        Assert.Equal(("Running", "Connected", "Running; port unavailable", "Discovery requested", "1 controller connection"),
            (ready.WaveLinkProcess, ready.WaveLinkConnection, ready.LanBridge, ready.Discovery, ready.ControllerConnections));
    }
}
