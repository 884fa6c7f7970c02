/*
 * Contracts for the host. IBridgeRuntime starts, stops and reconnects the bridge, reports its
 * connection, port and client count, raises StatusChanged, and starts or stops protocol capture.
 * IHostStatusSource exposes the current HostStatus and raises an event when it changes.
 * ReconnectOutcome lists the results of a reconnect request.
 */
using WaveLinkControl.Core.WaveLink;

namespace WaveLinkControl.Windows.Hosting;

public interface IBridgeRuntime : IAsyncDisposable
{
    ProtocolCaptureStatus ProtocolCaptureStatus { get; }
    ProtocolDiagnosticsStatus GetProtocolDiagnosticsStatus();
    Task<Core.Bridge.ApplicationIdentityCounts> GetApplicationIdentityCountsAsync();
    Task<ProtocolCaptureStatus> StartProtocolCaptureAsync(string artifactPath, CancellationToken cancellationToken = default);
    Task StopProtocolCaptureAsync();

    bool IsRunning { get; }
    bool IsWaveLinkConnected { get; }
    ushort? Port { get; }
    int PersistentClientCount { get; }

    event EventHandler StatusChanged;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task ReconnectAsync(CancellationToken cancellationToken = default);
}

public interface IHostStatusSource
{
    HostStatus Current { get; }
    event EventHandler<HostStatus> StatusChanged;
}

internal enum ReconnectOutcome
{
    RequestCompleted,
    WaveLinkLaunchFailed,
    Canceled,
    Failed
}
