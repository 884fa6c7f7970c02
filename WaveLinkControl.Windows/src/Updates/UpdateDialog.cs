/*
 * A form shows parsed release notes and, when given an UpdateService, offers one button that moves
 * through two steps. While the status is not Ready, the button downloads through DownloadAsync,
 * stores the returned status, passes it to onStatus and relabels itself. Once the status is Ready,
 * it calls RestartAndApply, closes the form and invokes onRestart. Without a service, the form
 * only shows notes with a Close button. One CancellationTokenSource, guarded by
 * cancellationDisposed, is cancelled by both FormClosing and Dispose.
 */
using WaveLinkControl.Windows.Diagnostics;
namespace WaveLinkControl.Windows.Updates;

/// <summary>
/// Update card: shows what's new immediately, then — when an update is available —
/// downloads it in place with a progress bar. The download itself runs off the UI thread via the
/// awaitable DownloadAsync, so the form stays responsive. Cancellation is tied to the form's lifetime:
/// closing mid-download cancels it.
/// </summary>
internal sealed class UpdateDialog : Form
{
    private readonly UpdateService? updates;
    private readonly Action<UpdateStatus>? onStatus;
    private readonly Action? onRestart;
    private readonly JsonFileLog? log;
    private readonly CancellationTokenSource cancellation = new();
    private readonly NoteDocument notesDocument;
    private readonly Label statusLabel;
    private readonly ProgressBar progress;
    private readonly Button actionButton;
    private UpdateStatus status;
    /// <summary>
    /// Dispose sets this after disposing the token source. The FormClosing handler checks it
    /// because Cancel on a disposed source throws ObjectDisposedException.
    /// </summary>
    private bool cancellationDisposed;
    public UpdateDialog(UpdateStatus status, Icon icon, UpdateService? updates = null,
        Action<UpdateStatus>? onStatus = null, Action? onRestart = null, JsonFileLog? log = null)
    {
        this.status = status;
        this.updates = updates;
        this.onStatus = onStatus;
        this.onRestart = onRestart;
        this.log = log;
        // The notes are parsed once here. The release date in the status label comes from this
        // document, not from status.
        notesDocument = ReleaseNotesText.Parse(status.Notes, status.Version);
        Text = updates == null ? "What's new" : "Wave Link Control Update";
        Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 440);
        ClientSize = new Size(680, 540);
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the notes row takes the remaining height. Rows fill in the order controls are added
        // below: heading, status, notes, progress, buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Labels do not dispose the fonts they are given, so the form releases the heading's font.
        var headingFont = new Font(Font.FontFamily, 14f, FontStyle.Bold);
        Disposed += (_, _) => headingFont.Dispose();
        var heading = new Label
        {
            Text = updates == null ? "What's new" : "A Wave Link Control update is available",
            AutoSize = true, Dock = DockStyle.Fill,
            Font = headingFont,
            Margin = new Padding(0, 0, 0, 6),
        };
        statusLabel = new Label { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
        var notes = CreateNotesView(notesDocument);
        progress = new ProgressBar
        {
            Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Visible = false,
            Margin = new Padding(0, 0, 0, 12),
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // The button is hidden without a service, so notes-only mode offers just the dismiss
        // button.
        actionButton = new Button { AutoSize = true, MinimumSize = new Size(110, 32), Visible = updates != null };
        var dismissButton = new Button { AutoSize = true, MinimumSize = new Size(90, 32), Text = updates == null ? "Close" : "Later", DialogResult = DialogResult.Cancel };
        actionButton.Click += OnAction;
        // With right-to-left flow, the first control added sits at the far right, so the action
        // button lands right of the dismiss button.
        buttons.Controls.Add(actionButton);
        buttons.Controls.Add(dismissButton);
        layout.Controls.Add(heading);
        layout.Controls.Add(statusLabel);
        layout.Controls.Add(notes);
        layout.Controls.Add(progress);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        CancelButton = dismissButton;
        // Closing the form cancels any download still in flight.
        FormClosing += (_, _) => { if (!cancellationDisposed) cancellation.Cancel(); };
        UpdateLabels();
    }

    private Control CreateNotesView(NoteDocument document)
    {
        var notesView = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = true,
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            TabStop = true,
            AccessibleName = "Release notes",
            Margin = new Padding(0, 0, 0, 12),
            BackColor = BackColor,
            ForeColor = ForeColor,
        };
        using var heading = new Font(notesView.Font, FontStyle.Bold);
        foreach (var block in document.Blocks)
        {
            // SelectionFont is set before each append so the new text takes that font. Headings
            // are bold; every other block uses the base font.
            notesView.SelectionFont = block.Kind == NoteKind.Heading ? heading : notesView.Font;
            // Each block ends with a blank line, and bullets get a bullet glyph in place of their
            // markdown marker.
            notesView.AppendText((block.Kind == NoteKind.Bullet ? "•  " : "") + block.Text + Environment.NewLine + Environment.NewLine);
        }
        // Moving the caret to the start makes the view open scrolled to the top.
        notesView.Select(0, 0);
        return notesView;
    }

    /// <summary>Refresh the controls from the current status (also called after a download completes).</summary>
    private void UpdateLabels()
    {
        // An empty or null version shows "Release notes". A parsed date is appended after a bullet
        // separator.
        statusLabel.Text = status.Version is { Length: > 0 } ? $"Version {status.Version}" : "Release notes";
        if (notesDocument.Date is { Length: > 0 })
            statusLabel.Text += $"  •  Released {notesDocument.Date}";
        actionButton.Text = status.Result == UpdateResult.Ready ? "Restart and install" : "Download update";
    }

    /// <summary>
    /// This is an async void event handler, so any exception escaping it would go unobserved. Both
    /// branches catch failures themselves.
    /// </summary>
    private async void OnAction(object? sender, EventArgs e)
    {
        if (updates == null) return;
        if (status.Result == UpdateResult.Ready)
        {
            // Apply the already-downloaded update: restart into it. A failure is logged, not an unhandled crash.
            try { updates.RestartAndApply(); Close(); onRestart?.Invoke(); }
            catch (Exception exception)
            {
                if (log != null) UpdateDiagnostics.Report(log, "apply", exception);
                statusLabel.Text = "Could not start the update. Please try again.";
            }
            return;
        }
        // Disabling the button blocks a second concurrent download; the finally block re-enables
        // it.
        actionButton.Enabled = false;
        progress.Visible = true;
        statusLabel.Text = "Downloading update…";
        try
        {
            // The Progress is created on the UI thread, so callbacks run there. Values are clamped
            // to the bar's range, so 120 shows as 100. The IsDisposed check covers reports that
            // arrive after the form closes.
            IProgress<int> reporter = new Progress<int>(p => { if (!IsDisposed) progress.Value = Math.Clamp(p, 0, 100); });
            status = await updates.DownloadAsync(reporter.Report, cancellation.Token); // apply on next restart
            // If the form closed during the await, the method returns without touching controls or
            // invoking onStatus.
            if (IsDisposed || cancellation.IsCancellationRequested) return;
            onStatus?.Invoke(status);
            progress.Visible = false;
            UpdateLabels();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The user closed the dialog mid-download — nothing was applied; not an error state.
        }
        catch (Exception exception)
        {
            // Failures are logged under the "download" stage; the labels change only if the form
            // still exists.
            if (log != null) UpdateDiagnostics.Report(log, "download", exception);
            if (!IsDisposed)
            {
                progress.Visible = false;
                statusLabel.Text = "Could not download the update. Please try again.";
            }
        }
        finally
        {
            // This also runs after cancellation, when the controls may already be disposed.
            if (!IsDisposed) actionButton.Enabled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancel runs before Dispose so a pending download observes cancellation. The flag keeps
        // the source from being disposed twice.
        if (disposing && !cancellationDisposed)
        {
            cancellation.Cancel();
            cancellation.Dispose();
            cancellationDisposed = true;
        }
        base.Dispose(disposing);
    }
}
