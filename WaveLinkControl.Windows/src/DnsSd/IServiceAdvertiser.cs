/*
 * Contract for advertising a service on a port, with start and stop.
 */
namespace WaveLinkControl.Windows.DnsSd;

public interface IServiceAdvertiser : IAsyncDisposable
{
    bool IsAdvertising { get; }
    Task StartAsync(ushort port, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);

    string? InstanceName { get; }
}
