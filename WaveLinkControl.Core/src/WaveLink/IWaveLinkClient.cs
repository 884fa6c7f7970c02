/*
 * Asynchronously disposable client contract for a Wave Link connection that can be started,
 * stopped or reconnected. It exposes the current snapshot and connection state and raises events
 * on snapshot changes, notifications and diagnostics. Calls that read mixes, channels and devices,
 * set channel and device parameters, add an application to a channel or toggle subscriptions each
 * return a WaveLinkRpcResult. A separate protocol capture can be started against an artifact path
 * and then stopped, and its status is exposed with a change event.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.WaveLink;

public interface IWaveLinkClient : IAsyncDisposable
{
    event EventHandler<ProtocolCaptureStatusChangedEventArgs>? ProtocolCaptureStatusChanged;

    ProtocolCaptureStatus ProtocolCaptureStatus { get; }

    Task<ProtocolCaptureStatus> StartProtocolCaptureAsync(string artifactPath, CancellationToken cancellationToken = default);

    Task StopProtocolCaptureAsync();

    WaveLinkSnapshot Snapshot { get; }

    WaveLinkConnectionState ConnectionState { get; }

    event EventHandler<WaveLinkSnapshotChangedEventArgs>? SnapshotChanged;

    event EventHandler<WaveLinkNotificationEventArgs>? NotificationReceived;

    event EventHandler<WaveLinkDiagnosticEventArgs>? Diagnostic;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task ReconnectAsync(CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> GetMixesAsync(CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> GetChannelsAsync(CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> GetInputDevicesAsync(CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> GetOutputDevicesAsync(CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> SetChannelAsync(SetChannelParameters parameters, CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> SetInputDeviceAsync(SetInputDeviceParameters parameters, CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> SetOutputDeviceAsync(SetOutputDeviceParameters parameters, CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> AddToChannelAsync(string appId, string channelId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both subscription methods take an isEnabled flag, so one call can turn a subscription on or
    /// off.
    /// </summary>
    Task<WaveLinkRpcResult> SetFocusedApplicationSubscriptionAsync(bool isEnabled, CancellationToken cancellationToken = default);

    Task<WaveLinkRpcResult> SetChannelMeterSubscriptionAsync(string channelId, bool isEnabled, CancellationToken cancellationToken = default);
}
