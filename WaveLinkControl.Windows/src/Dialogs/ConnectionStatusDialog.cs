/*
 * Shows six label rows filled from a presentation of the status source's current status. The rows
 * are redrawn on each status event, after Open Wave Link and after a reconnect. Status events are
 * marshalled onto the dialog's thread before rendering. The dialog unsubscribes from the source
 * when it closes. The Reconnect button's state comes from the in-progress callback on every
 * render.
 */
using WaveLinkControl.Windows.Hosting;

namespace WaveLinkControl.Windows.Dialogs;

/// <summary>
/// The six lines of HostStatusPresentation, kept live from the status source, with Reconnect and
/// Open Wave Link.
/// </summary>
internal sealed class ConnectionStatusDialog : Form
{
    private readonly IHostStatusSource source;
    private readonly Func<bool> isReconnectInProgress;
    private readonly Func<Task<ReconnectResult>> reconnect;
    private readonly Func<bool> openWaveLink;
    /// <summary>
    /// One value label per row. The order must match both the names array in the constructor and
    /// the lines array in Render.
    /// </summary>
    private readonly Label[] values = [.. Enumerable.Range(0, 6).Select(_ => new Label { AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(3, 3, 3, 6) })];
    private readonly Button reconnectButton = new() { Text = "Reconnect", AutoSize = true };
    private readonly Button openButton = new() { Text = "Open Wave Link", AutoSize = true };

    public ConnectionStatusDialog(IHostStatusSource source, Func<bool> isReconnectInProgress, Func<Task<ReconnectResult>> reconnect, Func<bool> openWaveLink)
    {
        this.source = source;
        this.isReconnectInProgress = isReconnectInProgress;
        this.reconnect = reconnect;
        this.openWaveLink = openWaveLink;
        Text = "Wave Link Control — Connection status";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        string[] names = ["Wave Link", "Connection", "LAN bridge", "Discovery", "Controllers", "Next step"];
        for (var row = 0; row < names.Length; row++)
        {
            table.Controls.Add(new Label { Text = names[row], AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 12, 6) }, 0, row);
            table.Controls.Add(values[row], 1, row);
        }
        var closeButton = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([closeButton, openButton, reconnectButton]);
        // The button row sits below the six status rows and spans both columns.
        table.Controls.Add(buttons, 0, names.Length);
        table.SetColumnSpan(buttons, 2);
        Controls.Add(table);
        CancelButton = closeButton;

        reconnectButton.Click += async (_, _) => await ReconnectAsync();
        openButton.Click += (_, _) =>
        {
            // A false return only leads to a warning. The dialog stays open, and Render shows the
            // current status afterwards.
            if (!this.openWaveLink())
                AppMessageDialog.Show("Could not start Wave Link. Start it from the Windows Start menu and try again.", "Wave Link Control", icon: MessageBoxIcon.Warning);
            Render();
        };
        source.StatusChanged += OnStatusChanged;
        // The subscription is dropped on close so that the source stops holding a closed dialog.
        FormClosed += (_, _) => source.StatusChanged -= OnStatusChanged;
        Render();
    }

    private void OnStatusChanged(object? sender, HostStatus status)
    {
        // Status arrives on service threads; the labels are updated on the dialog's own thread.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(Render);
    }

    private void Render()
    {
        var presentation = HostStatusPresentation.Create(source.Current);
        string[] lines = [presentation.WaveLinkProcess, presentation.WaveLinkConnection, presentation.LanBridge, presentation.Discovery, presentation.ControllerConnections, presentation.Guidance];
        for (var index = 0; index < lines.Length; index++) values[index].Text = lines[index];
        // The button is enabled from the in-progress callback rather than the dialog's own state,
        // so a reconnect started elsewhere also disables it.
        reconnectButton.Enabled = !isReconnectInProgress();
        reconnectButton.Text = reconnectButton.Enabled ? "Reconnect" : "Reconnecting…";
    }

    private async Task ReconnectAsync()
    {
        // The button is disabled before the await so that a second click cannot start a second
        // reconnect.
        reconnectButton.Enabled = false;
        reconnectButton.Text = "Reconnecting…";
        var result = await reconnect();
        // The dialog may have been closed while the reconnect ran, and then nothing is shown or
        // rendered.
        if (IsDisposed) return;
        if (result.Outcome is ReconnectOutcome.WaveLinkLaunchFailed or ReconnectOutcome.Failed)
            AppMessageDialog.Show(
                result.Outcome == ReconnectOutcome.WaveLinkLaunchFailed
                    ? "Could not start Wave Link. Start it from the Windows Start menu and try again."
                    : "The reconnect request failed. Check the log folder for details.",
                "Wave Link Control",
                icon: MessageBoxIcon.Warning);
        // Rendering afterwards restores the button text and enabled state from the in-progress
        // callback.
        Render();
    }
}
