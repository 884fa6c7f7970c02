/*
 * Contract to monitor and launch a process, raising RunningChanged.
 */
namespace WaveLinkControl.Windows.WaveLink;

public interface IWaveLinkProcessService : IDisposable
{
    event EventHandler<bool>? RunningChanged;
    bool IsRunning { get; }

    void StartMonitoring();
    bool Launch();
}
