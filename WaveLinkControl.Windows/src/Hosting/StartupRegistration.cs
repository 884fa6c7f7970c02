/*
 * Turns launch at Windows sign-in on or off through a named value under the current user's Run
 * registry key. It reports the current state by reading that value back. Enabling writes the
 * quoted executable path, disabling deletes the value, and each change is logged.
 */
using Microsoft.Win32;
using WaveLinkControl.Windows.Diagnostics;

namespace WaveLinkControl.Windows.Hosting;

internal sealed class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WaveLinkControl";
    private readonly JsonFileLog log;

    public StartupRegistration(JsonFileLog log)
    {
        this.log = log;
    }

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A missing key, a non-string value or a blank string all read as disabled.
            return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
    }

    public void SetEnabled(bool enabled)
    {
        // Opens the key, or creates it when absent, so the call also works on a profile that has
        // no Run key yet.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            var path = Environment.ProcessPath
                ?? throw new InvalidOperationException("The host executable path is unavailable.");
            // The quotes keep a path that contains spaces together as one executable path.
            key.SetValue(ValueName, $"\"{path}\"");
            this.log.Info("startup", "startup.enabled", "Enabled launch at Windows sign-in.", new Dictionary<string, object?> { ["path"] = path });
            return;
        }

        // Passing false makes disabling harmless when the value is already absent.
        key.DeleteValue(ValueName, throwOnMissingValue: false);
        this.log.Info("startup", "startup.disabled", "Disabled launch at Windows sign-in.", null);
    }
}
