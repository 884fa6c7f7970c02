/*
 * Logs an update failure under a classified key. Keys outside the allow-list are skipped, and a
 * fixed exception replaces the real one, so its message and stack never reach the log.
 */
using WaveLinkControl.Windows.Diagnostics;
namespace WaveLinkControl.Windows.Updates;

internal static class UpdateDiagnostics
{
    internal static void Report(JsonFileLog log, string stage, Exception exception)
    {
        var key = $"updates.{stage}.{UpdateFailureClassifier.Category(exception)}";
        if (!UpdateFailureClassifier.IsAllowedKey(key)) return;
        log.Error("updates", key, "An update operation failed.", new UpdateFailureException());
    }

    private sealed class UpdateFailureException : Exception
    {
        public UpdateFailureException() : base("Update failure details withheld.")
        {
        }
    }
}
