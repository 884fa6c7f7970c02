/*
 * Runs the Windows tray icon and its context menu for the host. The constructor builds every menu
 * item, then polls the runtime every 500 ms to redraw the status lines. It checks for updates once
 * the message loop first goes idle and again every day, and it launches the update, notes,
 * connection and developer dialogs, protocol capture, bundle export and clipboard reports. The
 * bool fields are UI-thread guards. dialogOpen allows one modal window at a time, while checking,
 * captureStarting, bundleExporting and identityCounting stop their async operations from
 * re-entering. exiting, set in ExitThreadCore, makes continuations that resume after an await stop
 * before they touch disposed controls.
 */
using System.Diagnostics;
using WaveLinkControl.Windows.Dialogs;
using WaveLinkControl.Windows.Diagnostics;
using WaveLinkControl.Windows.Updates;
using WaveLinkControl.Core.Bridge;
using System.Threading.Tasks;

namespace WaveLinkControl.Windows.Hosting;

/// <summary>
/// Its lifetime is the tray message loop, which ends when ExitThread is called by Quit or by the
/// callback handed to UpdateDialog.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly WindowsHostRuntime runtime;
    private readonly JsonFileLog log;
    private readonly SentryDiagnostics diagnostics;
    private readonly NotifyIcon notifyIcon;
    private readonly Icon trayIcon;
    private readonly ToolStripMenuItem statusItem;
    private readonly ToolStripMenuItem reconnectItem;
    private readonly ToolStripMenuItem startAtLoginItem;
    private readonly System.Windows.Forms.Timer refreshTimer;
    /// <summary>
    /// Last HostStatus rendered by Refresh, compared with == so the menu text is only rebuilt when
    /// the runtime snapshot changes.
    /// </summary>
    private HostStatus displayedStatus;
    private readonly UpdateService updates;
    private readonly ToolStripMenuItem updateItem;
    private readonly System.Windows.Forms.Timer updateTimer;
    /// <summary>
    /// Latest update result, set by a check or by the UpdateDialog callback. It is null until the
    /// first check succeeds, and the null-conditional patterns treat null as no update.
    /// </summary>
    private UpdateStatus updateStatus;
    /// <summary>
    /// Version last announced by a balloon, so automatic checks notify once per version and stay
    /// quiet until a different version appears.
    /// </summary>
    private string lastNotifiedVersion;
    private bool checking;
    /// <summary>
    /// Shared by every dialog path; while true, update checks, dialogs, capture, export and
    /// developer messages return without acting.
    /// </summary>
    private bool dialogOpen;
    /// <summary>
    /// Set once in ExitThreadCore and never cleared; every continuation after an await checks it
    /// before touching UI.
    /// </summary>
    private bool exiting;
    private readonly ToolStripMenuItem developerItem;
    private readonly ToolStripMenuItem captureItem;
    private readonly ToolStripMenuItem captureStatusItem;
    private readonly ToolStripMenuItem exportBundleItem;
    /// <summary>
    /// Set from the start of StartProtocolCaptureAsync until it finishes, so RefreshCaptureStatus
    /// treats capture as busy before the runtime reports Capturing.
    /// </summary>
    private bool captureStarting;
    /// <summary>
    /// Raised after a capture start attempt, so the outcome message is shown later, when the timer
    /// sees the capture is no longer working.
    /// </summary>
    private bool captureNotificationPending;
    private bool bundleExporting;
    private bool identityCounting;

    public TrayApplicationContext(
        WindowsHostRuntime runtime,
        JsonFileLog log,
        SentryDiagnostics diagnostics)
    {
        this.runtime = runtime;
        this.log = log;
        this.diagnostics = diagnostics;
        // One UpdateService is shared with UpdateDialog, so its IsDownloading state is seen by
        // later checks from the menu or timer.
        this.updates = new UpdateService();
        updateItem = new ToolStripMenuItem("Check for updates");
        updateItem.Click += async (_, _) => await CheckForUpdatesAsync(manual: true);
        statusItem = new ToolStripMenuItem
        {
            Enabled = false
        };
        // Checked is set from the runtime before CheckedChanged is subscribed, so the initial
        // value does not call SetStartAtLogin.
        startAtLoginItem = new ToolStripMenuItem("Start at sign-in")
        {
            CheckOnClick = true,
            Checked = runtime.StartAtLoginEnabled
        };
        startAtLoginItem.CheckedChanged += OnStartAtLoginChanged;

        ContextMenuStrip menu = new()
        {
            RenderMode = ToolStripRenderMode.System
        };
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Connection status…", null, (_, _) => ShowConnectionStatus());
        menu.Items.Add("Open Wave Link", null, (_, _) => OpenWaveLinkFromTray());
        reconnectItem = new ToolStripMenuItem("Reconnect Wave Link");
        reconnectItem.Click += async (_, _) => await ReconnectFromTrayAsync();
        menu.Items.Add(reconnectItem);
        menu.Items.Add(startAtLoginItem);
        menu.Items.Add(updateItem);
        menu.Items.Add("What's new", null, (_, _) => ShowCurrentNotes());
        menu.Items.Add(new ToolStripSeparator());
        exportBundleItem = new ToolStripMenuItem("Export diagnostic bundle…");
        exportBundleItem.Click += async (_, _) => await ExportDiagnosticBundleAsync();
        menu.Items.Add(exportBundleItem);
        menu.Items.Add("Copy Diagnostics", null, (_, _) => CopyDiagnostics());
        menu.Items.Add("Open Log Folder", null, (_, _) => OpenLogFolder());
        // Not CheckOnClick, so the Click handler toggles by hand. It requests the opposite of the
        // current mark, then re-reads SavedPreference so the mark shows what was stored rather
        // than what was asked for.
        ToolStripMenuItem reporting = new("Send error reports")
        {
            Checked = diagnostics.SavedPreference
        };
        reporting.Click += (_, _) =>
        {
            try
            {
                diagnostics.SetEnabled(!reporting.Checked);
                reporting.Checked = diagnostics.SavedPreference;
                // Saved as on but not Enabled means the preference was stored yet reporting is not
                // running in this process.
                if (reporting.Checked && !diagnostics.Enabled)
                {
                    AppMessageDialog.Show(
                        "Error reporting could not start. Audio control still works. Restart the host to try again.",
                        "Wave Link Control");
                }
            }
            catch
            {
                // If SetEnabled throws, the check mark was never updated, so the item still shows
                // the earlier setting.
                AppMessageDialog.Show(
                    "Could not save the error-reporting preference. The previous setting is still active.",
                    "Wave Link Control");
            }
        };
        menu.Items.Add(reporting);
        menu.Items.Add("Send test error report", null, (_, _) =>
        {
            // A test report is only sent while reporting is running, not merely saved as on.
            if (!diagnostics.Enabled)
            {
                AppMessageDialog.Show(
                    "Turn on Send error reports before sending a test report.",
                    "Wave Link Control");
                return;
            }

            // Flush follows Report so the test event is pushed out before the confirmation text
            // reads StatusSummary.
            diagnostics.Report("diagnostics", "diagnostics.verification", new InvalidOperationException("Verification report"));
            diagnostics.Flush();
            AppMessageDialog.Show(
                "A test report was requested. " + diagnostics.StatusSummary + ". Check Sentry to confirm receipt. Requests are limited to one per minute.",
                "Wave Link Control");
        });
        menu.Items.Add("About error reports", null, (_, _) => AppMessageDialog.Show(
            "Error reports help QUANOLIA fix Wave Link Control. Reports go to Sentry and contain the app version, error type, and code locations. Audio, scene/channel names, device names, local addresses, file paths, and support logs are not included. You can turn reporting off in this menu.",
            "Wave Link Control"));
        // Hidden by default; the Opening handler shows it only when Ctrl is held as the menu
        // opens.
        developerItem = new ToolStripMenuItem("Developer")
        {
            Visible = false
        };
        developerItem.DropDownItems.Add("Protocol status", null, (_, _) => ShowProtocolStatus());
        developerItem.DropDownItems.Add("Copy application identity counts", null,
            async (_, _) => await CopyApplicationIdentityCountsAsync());
        captureStatusItem = new ToolStripMenuItem("Capture: idle")
        {
            Enabled = false
        };
        developerItem.DropDownItems.Add(captureStatusItem);
        captureItem = new ToolStripMenuItem("Capture up to 60 seconds");
        captureItem.Click += async (_, _) => await StartProtocolCaptureAsync();
        developerItem.DropDownItems.Add(captureItem);
        menu.Items.Add(developerItem);
        // Runs each time the menu opens, so Developer visibility follows the current modifier keys
        // and the capture line is current even between timer ticks.
        menu.Opening += (_, _) =>
        {
            developerItem.Visible = (Control.ModifierKeys & Keys.Control) == Keys.Control;
            RefreshCaptureStatus();
        };
        menu.Items.Add(new ToolStripSeparator());
        // ExitThread runs the ExitThreadCore override below, which stops the timers and removes
        // the icon.
        menu.Items.Add("Quit", null, (_, _) => ExitThread());

        using Stream iconStream =
            typeof(TrayApplicationContext).Assembly.GetManifestResourceStream(
                "WaveLinkControl.Windows.Assets.WaveLinkControl.Tray.ico")
            ?? throw new InvalidOperationException("The application icon resource is missing.");

        using Icon sourceIcon = new(iconStream, SystemInformation.SmallIconSize);
        // The source icon and stream are disposed when the constructor ends, so the cloned
        // trayIcon is the instance kept and is disposed in Dispose.
        trayIcon = (Icon)sourceIcon.Clone();
        notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = trayIcon,
            Text = "Wave Link Control",
            Visible = true
        };
        // Double-click calls OpenWaveLink directly and ignores its result, unlike the menu item,
        // which shows a message when it returns false.
        notifyIcon.DoubleClick += (_, _) => runtime.OpenWaveLink();
        // Clicking the balloon opens the update dialog; ShowAvailableUpdate re-checks the stored
        // status, so it returns if no update is recorded by then.
        notifyIcon.BalloonTipClicked += (_, _) => ShowAvailableUpdate();

        // 24 × 60 × 60 × 1000 = 86,400,000 ms, one day. This fits in int, and the WinForms timer
        // ticks on the UI thread.
        updateTimer = new System.Windows.Forms.Timer
        {
            Interval = 24 * 60 * 60 * 1000
        };
        updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(manual: false);
        updateTimer.Start();

        // Polls every 500 ms; RefreshCaptureStatus runs on every tick, while the status text is
        // only rebuilt on change.
        refreshTimer = new System.Windows.Forms.Timer
        {
            Interval = 500
        };
        refreshTimer.Tick += (_, _) => Refresh();
        refreshTimer.Start();
        // force makes the first render happen even when runtime.Current equals the field's initial
        // value.
        Refresh(force: true);
        // The first automatic update check is deferred until the message loop is running and idle.
        Application.Idle += OnFirstIdle;
    }

    private async void OnFirstIdle(object sender, EventArgs e)
    {
        // Unsubscribed before awaiting, so only the first Idle event starts a check.
        Application.Idle -= OnFirstIdle;
        await CheckForUpdatesAsync(manual: false);
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // A manual click during a running check, during shutdown or with any dialog open does
        // nothing and shows no message.
        if (checking || exiting || dialogOpen)
        {
            return;
        }

        if (updates.IsDownloading)
        {
            if (manual)
            {
                AppMessageDialog.Show(
                    "The previous download is finishing. Please try again shortly.",
                    "Wave Link Control");
            }

            return;
        }

        // A manual click with an update already known opens the dialog from the stored status
        // without another network check.
        if (manual
            && updateStatus?.Result is UpdateResult.Available or UpdateResult.Ready)
        {
            ShowAvailableUpdate();
            return;
        }

        // The item is disabled and relabelled while the check runs; the finally block re-enables
        // it unless the app is exiting.
        checking = true;
        updateItem.Enabled = false;
        updateItem.Text = "Checking for updates…";

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the menu, balloon and dialog
            // calls below require.
            UpdateStatus status = await updates.CheckAsync().ConfigureAwait(true);
            // While the check was pending, ExitThreadCore may have disposed the notify icon, so
            // nothing is touched after exit; the finally block still clears checking.
            if (exiting)
            {
                return;
            }

            SetUpdateStatus(status);

            if (status.Result is UpdateResult.Available or UpdateResult.Ready)
            {
                if (manual)
                {
                    ShowAvailableUpdate();
                }
                else if (lastNotifiedVersion != status.Version)
                {
                    lastNotifiedVersion = status.Version;
                    notifyIcon.ShowBalloonTip(
                        5000,
                        "Wave Link Control update",
                        "An update is available. Select Check for updates to review it.",
                        ToolTipIcon.Info);
                }
            }
            else if (manual)
            {
                // Only manual checks report non-update results; any result other than NotInstalled
                // or Current is reported as not configured.
                string message = status.Result switch
                {
                    UpdateResult.NotInstalled => "Updates are available for the installed version of Wave Link Control.",
                    UpdateResult.Current => "Wave Link Control is up to date.",
                    _ => "Updates are not configured for this build."
                };
                AppMessageDialog.Show(message, "Wave Link Control", icon: MessageBoxIcon.Information);
            }
        }
        catch (Exception exception)
        {
            if (exiting)
            {
                return;
            }

            // SetUpdateStatus was not reached, so the label is reset here and updateStatus keeps
            // its previous value.
            UpdateDiagnostics.Report(log, "check", exception);
            updateItem.Text = "Check for updates";
            if (manual)
            {
                AppMessageDialog.Show(
                    "Could not check for updates. Check your connection and try again.",
                    "Wave Link Control",
                    icon: MessageBoxIcon.Warning);
            }
        }
        finally
        {
            checking = false;
            if (!exiting)
            {
                updateItem.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Also passed to UpdateDialog as a callback, so status changes made in the dialog update the
    /// menu label and the stored status.
    /// </summary>
    private void SetUpdateStatus(UpdateStatus status)
    {
        updateStatus = status;
        updateItem.Text = status.Result switch
        {
            UpdateResult.Available => "Update available…",
            UpdateResult.Ready => "Update ready…",
            _ => "Check for updates"
        };
    }

    private void ShowAvailableUpdate()
    {
        // A null updateStatus fails the pattern, so the dialog opens only when the last stored
        // result is Available or Ready.
        if (exiting || dialogOpen || updateStatus?.Result is not (UpdateResult.Available or UpdateResult.Ready))
        {
            return;
        }

        // The flag is set before the modal loop starts and cleared in finally, so a throwing
        // dialog cannot leave every other path blocked.
        dialogOpen = true;
        try
        {
            using UpdateDialog dialog = new(
                updateStatus,
                trayIcon,
                updates,
                SetUpdateStatus,
                ExitThread,
                log);
            dialog.ShowDialog();
        }
        finally
        {
            dialogOpen = false;
        }
    }

    private void ShowCurrentNotes()
    {
        if (exiting || dialogOpen)
        {
            return;
        }

        dialogOpen = true;
        try
        {
            // A synthetic Current status is built from the running version and the service's
            // current notes. Null is passed for the service, callback, exit action and log.
            UpdateStatus current = new(
                UpdateResult.Current,
                Application.ProductVersion,
                updates.CurrentNotes);
            using UpdateDialog dialog = new(current, trayIcon, null, null, null, null);
            dialog.ShowDialog();
        }
        finally
        {
            dialogOpen = false;
        }
    }

    private void Refresh(bool force = false)
    {
        // Capture status is refreshed on every tick, before the HostStatus equality short-circuit
        // below.
        RefreshCaptureStatus();
        HostStatus current = runtime.Current;
        if (!force && current == displayedStatus)
        {
            return;
        }

        displayedStatus = current;
        // The order is not running, then connected, then disconnected; the bridge part is ordered
        // the same way by running, then advertising.
        string waveLink = !current.IsWaveLinkRunning
            ? "Wave Link not running"
            : current.IsWaveLinkConnected ? "Wave Link connected" : "Wave Link disconnected";
        string bridge = !current.IsBridgeRunning
            ? "LAN bridge stopped"
            : current.IsAdvertising ? "Discovery requested" : "Discovery not requested";

        // For example, a connected, advertising host with two clients shows "Wave Link connected •
        // Discovery requested • 2 controller connection(s)".
        statusItem.Text = $"{waveLink} • {bridge} • {current.PersistentClientCount} controller connection(s)";
        // The tooltip is cut to at most 63 characters to stay within the NotifyIcon text length
        // limit.
        notifyIcon.Text = TruncateForNotifyIcon($"Wave Link Control — {waveLink}");
        reconnectItem.Enabled = !runtime.IsReconnectInProgress;
        // The reconnect item is refreshed here only when HostStatus changed, not on every tick.
        reconnectItem.Text = runtime.IsReconnectInProgress
            ? "Reconnect Wave Link — in progress…"
            : "Reconnect Wave Link";
    }

    private void OnStartAtLoginChanged(object sender, EventArgs? eventArgs)
    {
        try
        {
            runtime.SetStartAtLogin(startAtLoginItem.Checked);
        }
        catch (Exception)
        {
            // The handler is detached while the mark is reset to the runtime's actual value, so
            // the revert does not call SetStartAtLogin again and fail into a loop.
            startAtLoginItem.CheckedChanged -= OnStartAtLoginChanged;
            startAtLoginItem.Checked = runtime.StartAtLoginEnabled;
            startAtLoginItem.CheckedChanged += OnStartAtLoginChanged;
            AppMessageDialog.Show(
                "Could not update the sign-in launch preference. See the log folder for details.",
                "Wave Link Control",
                icon: MessageBoxIcon.Error);
        }
    }

    private void RefreshCaptureStatus()
    {
        var status = runtime.ProtocolCaptureStatus;
        // captureStarting covers the gap before the runtime reports Capturing, so capture and export
        // cannot start together.
        bool working = captureStarting || status.Phase == Core.WaveLink.ProtocolCapturePhase.Capturing;
        // Capture and export disable each other: both items are off while a capture starts or
        // runs, or while a bundle is being written.
        captureItem.Enabled = !working && !bundleExporting;
        exportBundleItem.Enabled = !working && !bundleExporting;
        captureStatusItem.Text = captureStarting
            ? "Capture: starting…"
            : status.Phase switch
            {
                Core.WaveLink.ProtocolCapturePhase.Capturing => $"Capture: running, {status.FrameCount} frames",
                Core.WaveLink.ProtocolCapturePhase.Completed => $"Capture: complete, {status.FrameCount} frames",
                Core.WaveLink.ProtocolCapturePhase.Failed => "Capture: failed",
                _ => "Capture: idle"
            };

        // Called every 500 ms, so the capture outcome appears within a tick once work ends and no
        // dialog is open. The flag is cleared first, so a timer tick during the modal message
        // cannot show it twice.
        if (captureNotificationPending && !working && !dialogOpen && !exiting)
        {
            captureNotificationPending = false;
            // Any phase other than Completed, such as Failed or Idle after a start that never ran,
            // takes the warning text with the reason from CaptureEndDescription.
            ShowDeveloperMessage(
                status.Phase == Core.WaveLink.ProtocolCapturePhase.Completed
                    ? $"Protocol capture is complete. Recorded {status.FrameCount} frames and omitted {status.DroppedFrames} frames. {CaptureEndDescription(status.CompletionReason)} Choose Export diagnostic bundle to save it."
                    : "Protocol capture could not finish. " + CaptureEndDescription(status.CompletionReason) + " Choose Protocol status for the current state, or start another capture.",
                status.Phase == Core.WaveLink.ProtocolCapturePhase.Completed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }

    private void ShowProtocolStatus()
    {
        if (exiting || dialogOpen)
        {
            return;
        }

        // Reads the runtime's cached counts once; ShowDeveloperMessage applies the dialogOpen
        // guard for this window.
        ProtocolDiagnosticsStatus status = runtime.GetProtocolDiagnosticsStatus();
        var capture = runtime.ProtocolCaptureStatus;
        ShowDeveloperMessage(
            $"Generated: {DateTimeOffset.UtcNow:O}\n" +
            $"Host version: {Application.ProductVersion}\n" +
            $"Wave Link version: {status.WaveLinkVersion ?? "Unavailable"}\n" +
            $"Wave Link WebSocket: {(runtime.Current.IsWaveLinkConnected ? "Connected" : "Disconnected")}\n" +
            $"Channels: {status.ChannelCount}\n" +
            $"Mix catalog entries: {status.MixCatalogCount}\nUnresolved mix names: {status.UnresolvedMixNameCount}\n" +
            $"Channel effects: {status.ChannelEffectCount}\n" +
            $"Input software effects: {status.InputSoftwareEffectCount}\nInput DSP effects: {status.InputDspEffectCount}\n" +
            $"Input devices: {status.InputDeviceCount}\nOutput devices: {status.OutputDeviceCount}\n" +
            $"Discovered applications: {status.ApplicationCount}\nAssigned applications: {status.AssignedApplicationCount}\n" +
            $"Assigned applications with upstream icons: {status.ApplicationsWithIcons}\n" +
            $"Capture: {capture.Phase}\nCapture completion: {CaptureEndDescription(capture.CompletionReason)}\n" +
            $"Captured frames: {capture.FrameCount}\nOmitted frames: {capture.DroppedFrames}\n\n" +
            "Counts describe the current cache. Opening this window does not change audio settings or request discovery.",
            MessageBoxIcon.Information);
    }

    private void ShowConnectionStatus()
    {
        if (exiting || dialogOpen)
        {
            return;
        }

        dialogOpen = true;
        try
        {
            using ConnectionStatusDialog dialog = new(
                runtime,
                () => runtime.IsReconnectInProgress,
                () => runtime.ReconnectAsync(),
                runtime.OpenWaveLink);
            dialog.ShowDialog();
        }
        finally
        {
            dialogOpen = false;
        }
    }

    private void OpenWaveLinkFromTray()
    {
        // OpenWaveLink returns false when it could not start Wave Link, and only then is the
        // message shown.
        if (runtime.OpenWaveLink())
        {
            return;
        }

        AppMessageDialog.Show(
            "Could not start Wave Link. Start it from the Windows Start menu and try again.",
            "Wave Link Control",
            icon: MessageBoxIcon.Warning);
    }

    private async Task ReconnectFromTrayAsync()
    {
        if (exiting || runtime.IsReconnectInProgress)
        {
            return;
        }

        // The item is updated right away because Refresh only rewrites it when HostStatus changes.
        reconnectItem.Enabled = false;
        reconnectItem.Text = "Reconnect Wave Link — in progress…";
        try
        {
            ReconnectResult result = await runtime.ReconnectAsync().ConfigureAwait(true);
            // RequestCompleted and Canceled need no message. Every other outcome is reported as a
            // failure.
            if (exiting
                || result.Outcome == ReconnectOutcome.RequestCompleted
                || result.Outcome == ReconnectOutcome.Canceled)
            {
                return;
            }

            // A launch failure gets its own text; every other failing outcome shares the
            // log-folder message.
            AppMessageDialog.Show(
            result.Outcome == ReconnectOutcome.WaveLinkLaunchFailed
                ? "Could not start Wave Link. Start it from the Windows Start menu and try again."
                : "The reconnect request failed. Check the log folder for details.",
                "Wave Link Control",
                icon: MessageBoxIcon.Warning);
        }
        catch (Exception)
        {
            if (!exiting)
            {
                AppMessageDialog.Show(
                    "The reconnect request failed. Check the log folder for details.",
                    "Wave Link Control",
                    icon: MessageBoxIcon.Warning);
            }
        }
        finally
        {
            if (!exiting)
            {
                // The final state is read back from the runtime rather than assumed idle, because
                // a reconnect started elsewhere, such as from ConnectionStatusDialog, uses the
                // same flag.
                reconnectItem.Enabled = !runtime.IsReconnectInProgress;
                reconnectItem.Text = runtime.IsReconnectInProgress
                    ? "Reconnect Wave Link — in progress…"
                    : "Reconnect Wave Link";
            }
        }
    }

    private async Task CopyApplicationIdentityCountsAsync()
    {
        // dialogOpen is not held during the await, so a dialog opened meanwhile makes
        // ShowDeveloperMessage skip the confirmation while the clipboard is still written.
        if (exiting || dialogOpen || identityCounting)
        {
            return;
        }

        identityCounting = true;
        try
        {
            // Without ConfigureAwait, this resumes on the WinForms context, which
            // Clipboard.SetText needs because it must run on the STA UI thread.
            ApplicationIdentityCounts counts = await runtime.GetApplicationIdentityCountsAsync();
            if (exiting)
            {
                return;
            }

            Clipboard.SetText(
                "Wave Link Control application identity counts\n" +
                $"Host version: {Application.ProductVersion}\n" +
                $"Wave Link version: {runtime.GetProtocolDiagnosticsStatus().WaveLinkVersion ?? "Unavailable"}\n" +
                $"Processes examined (up to 4096, 5 second budget): {counts.ProcessCount}\n" +
                $"Processes with path: {counts.ProcessPathCount}\nProcesses with AUMID: {counts.ProcessAumidCount}\n" +
                $"Observed Wave Link IDs: {counts.ObservedCount}\n" +
                $"ID equals app name (exact): {counts.IdEqualsName}\n" +
                $"ID equals app name (ignore case): {counts.IdEqualsNameIgnoreCase}\n" +
                $"ID equals app name (alphanumeric normalized): {counts.IdEqualsNameNormalized}\n" +
                $"Assigned IDs: {counts.AssignedCount}; name exact/ignore-case/normalized: {counts.AssignedIdEqualsName}/{counts.AssignedIdEqualsNameIgnoreCase}/{counts.AssignedIdEqualsNameNormalized}\n" +
                $"Recent focused IDs: {counts.FocusCount}; name exact/ignore-case/normalized: {counts.FocusIdEqualsName}/{counts.FocusIdEqualsNameIgnoreCase}/{counts.FocusIdEqualsNameNormalized}\n" +
                $"ID equals process path: {counts.IdEqualsPath}\n" +
                $"ID equals executable filename: {counts.IdEqualsExecutableName}\n" +
                $"ID equals executable stem: {counts.IdEqualsExecutableStem}\n" +
                $"ID equals AUMID: {counts.IdEqualsAumid}\n" +
                $"ID equals file description: {counts.IdEqualsFileDescription}\n" +
                $"ID equals product name: {counts.IdEqualsProductName}\n" +
                $"Base64 UTF-8 decoded ID equals process path: {counts.Base64Utf8EqualsPath}\n" +
                $"Base64 UTF-16 decoded ID equals process path: {counts.Base64Utf16EqualsPath}");
            ShowDeveloperMessage(
                "Application identity counts copied. The report contains only aggregate counts and versions, not application names, identifiers or paths. It is not uploaded. Counts alone do not establish a routing ID format.",
                MessageBoxIcon.Information);
        }
        catch (Exception)
        {
            if (!exiting)
            {
                ShowDeveloperMessage(
                    "Could not collect or copy application identity counts.",
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            identityCounting = false;
        }
    }

    private async Task StartProtocolCaptureAsync()
    {
        // The guard matches ExportDiagnosticBundleAsync, so a capture cannot start while one is
        // running or starting or while a bundle is being written.
        if (exiting || dialogOpen || captureStarting || bundleExporting || runtime.ProtocolCaptureStatus.Phase == Core.WaveLink.ProtocolCapturePhase.Capturing)
        {
            return;
        }

        // Refreshing right after setting the flag disables capture and export and shows "Capture:
        // starting…" before the await.
        captureStarting = true;
        RefreshCaptureStatus();
        try
        {
            var status = await runtime.StartProtocolCaptureAsync();
            if (exiting)
            {
                return;
            }

            // Set for every outcome that returns, so the result is reported by
            // RefreshCaptureStatus. For example, a start that returns Failed with reason
            // notConnected shows the "could not finish" warning on the next idle tick.
            captureNotificationPending = true;
            if (status.Phase == Core.WaveLink.ProtocolCapturePhase.Capturing)
            {
                log.Info("diagnostics", "diagnostics.capture_started", "Started a sanitized local protocol capture.");
                // While this message is open, dialogOpen is true, so the pending completion notice
                // waits until it closes.
                ShowDeveloperMessage(
                    "A protocol capture has started for up to 60 seconds. It records sanitized structural metadata and sends read-only discovery queries. Continue using the app while it runs. The Developer menu shows progress. The latest local capture is replaced each time. Nothing is uploaded.",
                    MessageBoxIcon.Information);
            }
            else
            {
                log.Warning("diagnostics", "diagnostics.capture_failed", "The local protocol capture did not start.");
            }
        }
        catch (Exception)
        {
            log.Warning("diagnostics", "diagnostics.capture_failed", "Could not start the local protocol capture.");
            if (!exiting)
            {
                ShowDeveloperMessage(
                    "Could not start the protocol capture. Check that the local diagnostics folder is writable and try again.",
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Cleared in finally so a thrown start cannot keep capture and export disabled; the
            // refresh is skipped during shutdown.
            captureStarting = false;
            if (!exiting)
            {
                RefreshCaptureStatus();
            }
        }
    }

    private async Task ExportDiagnosticBundleAsync()
    {
        if (exiting
            || dialogOpen
            || captureStarting
            || bundleExporting
            || runtime.ProtocolCaptureStatus.Phase == Core.WaveLink.ProtocolCapturePhase.Capturing)
        {
            return;
        }

        // Both flags stay set through the save dialog and the background write, so no other
        // dialog, capture or export can start until the write ends.
        bundleExporting = true;
        dialogOpen = true;
        try
        {
            using SaveFileDialog save = new()
            {
                Title = "Export Wave Link Control diagnostics",
                Filter = "ZIP archive (*.zip)|*.zip",
                DefaultExt = "zip",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = $"Wave-Link-Control-{Application.ProductVersion}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip"
            };
            // Cancelling returns here, and the finally block still clears both flags and refreshes
            // the menu.
            if (save.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // Status is read after the save dialog closes, so the manifest reflects the state when
            // the file is written.
            var capture = runtime.ProtocolCaptureStatus;
            HostStatus host = runtime.Current;
            ProtocolDiagnosticsStatus status = runtime.GetProtocolDiagnosticsStatus();
            // An anonymous object is passed to DiagnosticBundleWriter.Write. The limits block
            // records fixed numbers and does not enforce them here.
            var manifest = new
            {
                manifestVersion = 1,
                generatedAt = DateTimeOffset.UtcNow,
                hostVersion = Application.ProductVersion,
                operatingSystem = "Windows",
                operatingSystemVersion = Environment.OSVersion.Version.ToString(),
                protocol = status,
                iconDataPolicy = "Assigned applications with upstream icon data. Windows icon cache resolution counts are in recent events.",
                host = new
                {
                    waveLinkRunning = host.IsWaveLinkRunning,
                    waveLinkConnected = host.IsWaveLinkConnected,
                    bridgeRunning = host.IsBridgeRunning,
                    advertising = host.IsAdvertising,
                    mobileClients = host.PersistentClientCount,
                    bridgePort = host.BridgePort
                },
                capture = new
                {
                    phase = capture.Phase.ToString(),
                    startedAt = capture.StartedAt,
                    completedAt = capture.CompletedAt,
                    frameCount = capture.FrameCount,
                    droppedFrames = capture.DroppedFrames,
                    completionReason = CaptureEndDescription(capture.CompletionReason)
                },
                limits = new
                {
                    maximumFrames = 500,
                    maximumLogFiles = 3,
                    maximumArtifactBytes = 1024 * 1024,
                    maximumInputBytes = 4 * 1024 * 1024
                },
                excluded = "Names, raw payloads, log messages, exception text, paths, addresses, and device identifiers are omitted. No upload is performed."
            };

            // A capture file is included only for a finished capture, Completed or Failed, whose
            // artifact path is set and exists; Idle, Capturing or a missing file passes null.
            string? capturePath = capture.Phase is Core.WaveLink.ProtocolCapturePhase.Completed or Core.WaveLink.ProtocolCapturePhase.Failed
                ? capture.ArtifactPath is not null && File.Exists(capture.ArtifactPath) ? capture.ArtifactPath : null
                : null;
            string destination = save.FileName;
            // The write runs on a thread-pool thread so the tray stays responsive, and the await
            // resumes on the UI context before logging and the message.
            await Task.Run(() => DiagnosticBundleWriter.Write(
                destination,
                manifest,
                runtime.LogDirectory,
                capturePath));
            log.Info("diagnostics", "diagnostics.bundle_exported", "Saved an offline diagnostic bundle.");
            if (!exiting)
            {
                AppMessageDialog.Show(
                    "Diagnostic bundle saved. It contains the current status, recent sanitized events, and the latest finished capture if one is available. Nothing was uploaded.",
                    "Wave Link Control",
                    icon: MessageBoxIcon.Information);
            }
        }
        catch (Exception)
        {
            log.Warning("diagnostics", "diagnostics.bundle_export_failed", "Could not save the offline diagnostic bundle.");
            if (!exiting)
            {
                AppMessageDialog.Show(
                    "Could not save the diagnostic bundle. Choose a writable location and try again.",
                    "Wave Link Control",
                    icon: MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Both flags are released and the capture items re-enabled at once, without waiting
            // for the next timer tick.
            dialogOpen = false;
            bundleExporting = false;
            if (!exiting)
            {
                RefreshCaptureStatus();
            }
        }
    }

    /// <summary>
    /// Maps the runtime's reason codes to sentences; null or any unknown code gives the default,
    /// and "cancelled" and "stopped" share one sentence.
    /// </summary>
    private static string CaptureEndDescription(string? reason) => reason switch
    {
        "durationElapsed" => "The 60-second window finished.",
        "frameLimit" => "The capture reached its frame limit.",
        "inputByteLimit" => "The capture reached its incoming data limit.",
        "artifactByteLimit" => "The capture reached its file size limit.",
        "notConnected" => "Wave Link is disconnected. Open Wave Link and reconnect before capturing.",
        "fileUnavailable" => "The local capture file could not be written.",
        "cancelled" or "stopped" => "The capture stopped before the time window ended.",
        _ => "No completion reason is available."
    };

    private void ShowDeveloperMessage(string message, MessageBoxIcon icon)
    {
        // A message is dropped without notice when another dialog is open or the app is exiting;
        // callers that need it later, like the capture notice, keep their own pending flag.
        if (exiting || dialogOpen)
        {
            return;
        }

        dialogOpen = true;
        try
        {
            AppMessageDialog.Show(message, "Wave Link Control Developer", icon: icon);
        }
        finally
        {
            dialogOpen = false;
        }
    }

    private void CopyDiagnostics()
    {
        // Failures in building or copying the summary are only logged, with no dialog shown.
        try
        {
            HostStatus current = runtime.Current;
            string version = Application.ProductVersion;
            string summary =
                $"Wave Link Control Windows Host\n" +
                $"Version: {version}\n" +
                $"Generated: {DateTimeOffset.UtcNow:O}\n" +
                $"Status: {current.Detail}\n" +
                $"Wave Link process running: {current.IsWaveLinkRunning}\n" +
                $"Wave Link WebSocket connected: {current.IsWaveLinkConnected}\n" +
                $"LAN bridge running: {current.IsBridgeRunning}\n" +
                $"Bridge advertising: {current.IsAdvertising}\n" +
                $"Bridge port: {current.BridgePort}\n" +
                $"Preferred bridge port: 58964\n" +
                $"Persistent mobile clients: {current.PersistentClientCount}\n" +
                $"Error reporting: {diagnostics.StatusSummary}\n" +
                $"Recommended action: {RecommendedAction(current)}\n" +
                $"Logs: {runtime.LogDirectory}";
            Clipboard.SetText(summary);
            log.Info(
                "diagnostics",
                "diagnostics.copied",
                "Copied a concise diagnostics summary to the clipboard.");
        }
        catch (Exception exception)
        {
            log.Error(
                "diagnostics",
                "diagnostics.copy_failed",
                "Could not copy diagnostics to the clipboard.",
                exception);
        }
    }

    private void ShowConnectionHelp()
    {
        HostStatus current = runtime.Current;
        // The Wave Link line prefers Connected, then Reconnecting when only the process runs; the
        // bridge is shown as available only while advertising.
        AppMessageDialog.Show(
            $"{RecommendedAction(current)}\n\n" +
            $"Wave Link: {(current.IsWaveLinkConnected ? "Connected" : current.IsWaveLinkRunning ? "Reconnecting" : "Not running")}\n" +
            $"LAN bridge: {(current.IsAdvertising ? $"Available on port {current.BridgePort}" : "Unavailable")}\n" +
            $"Mobile devices: {current.PersistentClientCount}\n\n" +
            "The iPhone and this PC must be on the same local network. If either device or this host restarted, open Wave Link Control on iPhone and tap Check Again to discard an old saved address.",
            "Wave Link Control Connection Help",
            icon: MessageBoxIcon.Information);
    }

    /// <summary>
    /// The first unmet condition decides the advice, in the order process, WebSocket, bridge and
    /// advertising, then clients. For example, a connected Wave Link with the bridge running but
    /// not advertising gets the restart-and-firewall advice.
    /// </summary>
    private static string RecommendedAction(HostStatus status)
    {
        if (!status.IsWaveLinkRunning)
        {
            return "Open Elgato Wave Link, then choose Reconnect Wave Link.";
        }

        if (!status.IsWaveLinkConnected)
        {
            return "Leave Wave Link open while the host reconnects. Choose Reconnect Wave Link if it does not recover.";
        }

        if (!status.IsBridgeRunning || !status.IsAdvertising)
        {
            return "Restart the Wave Link Control Windows host and allow it through Windows Firewall.";
        }

        if (status.PersistentClientCount == 0)
        {
            return "The Windows host is ready. On iPhone, open Wave Link Control and tap Check Again.";
        }

        return "Connected and ready.";
    }

    private void OpenLogFolder()
    {
        try
        {
            // The folder is created first so Explorer opens an existing directory even before any
            // log was written. The path is quoted so spaces survive as one argument.
            Directory.CreateDirectory(runtime.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{runtime.LogDirectory}\"")
            {
                UseShellExecute = true
            });
            log.Info(
                "diagnostics",
                "diagnostics.log_folder_opened",
                "Opened the log folder in Explorer.");
        }
        catch (Exception exception)
        {
            log.Error(
                "diagnostics",
                "diagnostics.open_log_folder_failed",
                "Could not open the log folder.",
                exception);
        }
    }

    protected override void ExitThreadCore()
    {
        // exiting is set before anything is torn down, so async continuations still pending return
        // instead of using disposed controls.
        exiting = true;
        // Unsubscribed here as well in case the first Idle event never fired before quitting.
        Application.Idle -= OnFirstIdle;
        // The timers stop before the notify icon is disposed, so no tick or update check touches
        // it afterwards.
        updateTimer.Stop();
        refreshTimer.Stop();
        // The icon is hidden before disposal so it is removed from the notification area.
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
        log.Info(
            "lifecycle",
            "tray.quit_requested",
            "User requested host shutdown from the tray menu.");
        base.ExitThreadCore();
    }

    private static string TruncateForNotifyIcon(string value)
    {
        // The range slice keeps the first 63 characters; for example, a 70-character string keeps
        // indexes 0 to 62.
        return value.Length <= 63 ? value : value[..63];
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            updateTimer.Dispose();
            refreshTimer.Dispose();
            notifyIcon.Dispose();
            // trayIcon is owned by this class and disposed only here, after the notify icon that
            // displayed it.
            trayIcon.Dispose();
        }

        base.Dispose(disposing);
    }
}
