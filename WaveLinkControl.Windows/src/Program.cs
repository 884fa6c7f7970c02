/*
 * Windows tray host entry point: it runs the update startup hook, allows a single instance through
 * a named mutex, connects error reporting to the JSON log, then starts the host runtime and runs
 * the tray message loop until it ends. The order of setup matters: the status observer is attached
 * before reporting starts, and the log's ErrorReporter is set before ExceptionCapture is installed
 * with that log. After the loop ends, the runtime is stopped and reports are flushed before the
 * using declarations dispose the tray, runtime, log, reporter and mutex in reverse order.
 */
using System.Collections.Generic;
using Velopack;
using WaveLinkControl.Windows.Diagnostics;
using WaveLinkControl.Windows.Dialogs;
using WaveLinkControl.Windows.Hosting;

namespace WaveLinkControl.Windows;

static class Program
{
    [STAThread] static void Main() {
        // SetAutoApplyOnStartup(false): the startup hook must not silently apply a
        // downloaded release and relaunch the process.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        ApplicationConfiguration.Initialize();
        Application.SetColorMode(SystemColorMode.Dark);
        // Asking for initial ownership and reading the out flag tells whether this process created
        // the mutex; the using declaration keeps it held for all of Main, so a second launch gets
        // owned as false and exits after the dialog.
        using var instanceMutex = new Mutex(true, @"Local\QUANOLIA.WaveLinkControl.Windows", out var owned);
        if (!owned) { AppMessageDialog.Show("Wave Link Control is already running. Look for its icon in the Windows notification area.", "Wave Link Control", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var errorReporting = SentryDiagnostics.CreateDefault();
        using var log = JsonFileLog.CreateDefault();
        // The reporter's own transport outcome is recorded locally (state, category and
        // HTTP status only).
        errorReporting.StatusObserver = (state, category, status) => log.Info("diagnostics", "sentry." + state, "Error-report transport status.",
            new Dictionary<string, object?> { ["category"] = category, ["httpStatus"] = status });
        errorReporting.Start();
        log.ErrorReporter = errorReporting.Report;
        ExceptionCapture.Install(log);
        log.Info("lifecycle", "host.starting", "Wave Link Control host is starting.", new Dictionary<string, object?> {
            ["version"] = Application.ProductVersion, ["processId"] = Environment.ProcessId,
            ["os"] = Environment.OSVersion.VersionString });
        using var hostRuntime = WindowsHostRuntime.CreateDefault(log);
        using var tray = new TrayApplicationContext(hostRuntime, log, errorReporting);
        hostRuntime.Start();
        // Blocks until the tray context ends the message loop; the Stop, log entry and Flush below
        // run only after a normal return.
        Application.Run(tray);
        hostRuntime.Stop();
        log.Info("lifecycle", "host.stopped", "Wave Link Control host stopped cleanly.");
        errorReporting.Flush();
    }
}
