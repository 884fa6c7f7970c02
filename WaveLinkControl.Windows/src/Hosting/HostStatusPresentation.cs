/*
 * Turns a HostStatus into display text. Create maps each flag to a label, and GuidanceFor picks
 * one next-step message by checking prerequisites in order: Wave Link process, its connection, the
 * bridge, discovery, then controllers.
 */
namespace WaveLinkControl.Windows.Hosting;

internal sealed record ConnectionStatusPresentation(
    string WaveLinkProcess,
    string WaveLinkConnection,
    string LanBridge,
    string Discovery,
    string ControllerConnections,
    string Guidance);

internal static class HostStatusPresentation
{
    public static ConnectionStatusPresentation Create(HostStatus status)
    {
        var waveLinkProcess = status.IsWaveLinkRunning ? "Running" : "Not running";
        // The two disconnected texts separate a dropped connection from a process that is not
        // running.
        var waveLinkConnection = status.IsWaveLinkConnected
            ? "Connected"
            : status.IsWaveLinkRunning
                ? "Disconnected"
                : "Disconnected; Wave Link is not running";
        var bridge = status.IsBridgeRunning
            ? status.BridgePort is { } port
                ? $"Listening on port {port}"
                : "Running; port unavailable"
            : "Stopped";
        // The bridge state is checked first, so a stopped bridge hides IsAdvertising entirely.
        var discovery = !status.IsBridgeRunning
            ? "Unavailable while the LAN bridge is stopped"
            : status.IsAdvertising ? "Discovery requested" : "Not requested";
        // Only exactly 1 is singular, so 0 gives "0 controller connections".
        var controllers = status.PersistentClientCount == 1
            ? "1 controller connection"
            : $"{status.PersistentClientCount} controller connections";

        return new ConnectionStatusPresentation(
            waveLinkProcess,
            waveLinkConnection,
            bridge,
            discovery,
            controllers,
            GuidanceFor(status));
    }

    /// <summary>
    /// Returns the first failed check only; for example, running but not connected gives the
    /// Reconnect advice even when the bridge is also stopped.
    /// </summary>
    private static string GuidanceFor(HostStatus status)
    {
        if (!status.IsWaveLinkRunning)
        {
            return "Open Wave Link. Then use Reconnect if the connection status remains disconnected.";
        }

        if (!status.IsWaveLinkConnected)
        {
            return "Keep Wave Link open. Use Reconnect, then wait for the connection status to show Connected.";
        }

        if (!status.IsBridgeRunning)
        {
            return "The LAN bridge is stopped. Restart Wave Link Control and check the log folder if it remains stopped.";
        }

        if (!status.IsAdvertising)
        {
            return "The LAN bridge is listening, but local discovery has not started. Restart Wave Link Control; check Windows Firewall if the iPhone cannot find this PC.";
        }

        if (status.PersistentClientCount == 0)
        {
            return "On iPhone, tap Check Again and make sure both devices are on the same local network.";
        }

        return "A controller is connected to the LAN bridge.";
    }
}
