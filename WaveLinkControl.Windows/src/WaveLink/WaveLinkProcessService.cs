/*
 * Detects whether the Wave Link desktop app is running and starts it on request. StartMonitoring
 * checks once at once and then polls on a timer, updating IsRunning and raising RunningChanged
 * only when the state flips. Launch tries three ways to start the app in order and stops at the
 * first one whose process start does not throw. A true result means a launch was requested, not
 * that the app came up. FindExecutable searches the uninstall registry and then a fixed Program
 * Files path.
 */
using System.Diagnostics;
using Microsoft.Win32;
using WaveLinkControl.Windows.Diagnostics;

namespace WaveLinkControl.Windows.WaveLink;

/// <summary>Presence detection and explicit launch with an ordered fallback chain:
/// the packaged app's execution alias, then the installed executable, then the
/// packaged application's shell folder identity.</summary>
internal sealed class WaveLinkProcessService : IWaveLinkProcessService, IDisposable {
    /// <summary>
    /// A match on any one of these process names counts as running.
    /// </summary>
    static readonly string[] ProcessNames = ["Elgato.WaveLink", "Elgato Wave Link", "WaveLink"];
    readonly JsonFileLog log;
    readonly System.Threading.Timer timer;
    /// <summary>
    /// Keeps repeated StartMonitoring calls from logging again or restarting the timer.
    /// </summary>
    bool started;
    public bool IsRunning { get; private set; }
    public event EventHandler<bool>? RunningChanged;

    public WaveLinkProcessService(JsonFileLog log) {
        this.log = log;
        // The timer is created without a schedule, so it does not fire until StartMonitoring calls
        // Change.
        timer = new(_ => CheckNow());
    }

    public void StartMonitoring() {
        if (started) return;
        started = true;
        CheckNow();
        // The first check runs on the caller's thread; later checks, and any RunningChanged they
        // raise, run on timer callback threads every two seconds.
        timer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        log.Info("wavelink", "wavelink.process_monitor_started", "Started monitoring the Wave Link desktop process.");
    }

    public bool Launch() {
        // IsRunning comes from the last poll, so it can be up to about two seconds out of date.
        if (IsRunning) return true;
        // 1. Packaged app, execution alias.
        if (TryLaunch("Elgato.WaveLink.exe", strategy: "appExecutionAlias")) return true;
        // 2. Installed EXE found through the uninstall registry or the conventional install folder.
        if (FindExecutable() is { } executable && TryLaunch(executable, strategy: "installedExecutable")) return true;
        // 3. The packaged application's shell folder identity, launched through the shell.
        try {
            Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\Elgato.WaveLink_g54w8ztgkx496!App") { UseShellExecute = true });
            log.Info("wavelink", "wavelink.launch_requested", "Requested packaged Wave Link launch.", new Dictionary<string, object?> { ["strategy"] = "appsFolder" });
            return true;
        } catch (Exception error) {
            log.Error("wavelink", "wavelink.launch_failed", "Unable to launch Wave Link through any known Windows surface.", error);
            return false;
        }
    }

    /// <summary>
    /// Shell execute lets a bare alias name resolve as well as a full path; any start failure is
    /// logged as a warning and returns false so Launch moves on to the next way.
    /// </summary>
    bool TryLaunch(string target, string strategy) {
        try {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            log.Info("wavelink", "wavelink.launch_requested", "Requested Wave Link launch.", new Dictionary<string, object?> { ["target"] = target, ["strategy"] = strategy });
            return true;
        } catch (Exception error) {
            log.Warning("wavelink", "wavelink.launch_strategy_failed", "A Wave Link launch strategy was unavailable.", error, new Dictionary<string, object?> { ["target"] = target, ["strategy"] = strategy });
            return false;
        }
    }

    void CheckNow() {
        var running = ProcessNames.Any(static name => Process.GetProcessesByName(name).Length > 0);
        // IsRunning starts as false, so the first check raises RunningChanged only if the app is
        // already running.
        if (running == IsRunning) return;
        IsRunning = running;
        log.Info("wavelink", running ? "wavelink.process_detected" : "wavelink.process_exited", running ? "Wave Link process was detected." : "Wave Link process is no longer running.");
        RunningChanged?.Invoke(this, running);
    }
    /// <summary>
    /// Search order is current user then local machine, each in the 64-bit view then the 32-bit
    /// view; the first uninstall entry whose DisplayName contains "Wave Link" and points to an
    /// existing file wins.
    /// </summary>
    static string? FindExecutable() {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null) continue;
                    foreach (var name in uninstall.GetSubKeyNames()) {
                        using var app = uninstall.OpenSubKey(name);
                        if (app?.GetValue("DisplayName") as string is not { } display || !display.Contains("Wave Link", StringComparison.OrdinalIgnoreCase)) continue;
                        var installLocation = app.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrWhiteSpace(installLocation)) {
                            var candidate = Path.Combine(installLocation, "Elgato Wave Link.exe");
                            if (File.Exists(candidate)) return candidate;
                        }
                        // DisplayIcon may carry quotes or an icon index, e.g. C:\X\App.exe,0
                        // becomes C:\X\App.exe.
                        var icon = (app.GetValue("DisplayIcon") as string)?.Trim().Trim('"').Split(",", StringSplitOptions.TrimEntries)[0];
                        if (!string.IsNullOrWhiteSpace(icon) && File.Exists(icon)) return icon;
                    }
                } catch (Exception) { }
        var conventional = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elgato", "Wave Link", "Elgato Wave Link.exe");
        // Null here makes Launch fall through to the shell folder way.
        return File.Exists(conventional) ? conventional : null;
    }
    public void Dispose() => timer.Dispose();
}
