using System.Net.Http;
using System.Net.Sockets;
namespace WaveLinkControl.Windows.Updates;

/// <summary>
/// Reduces update-check and -apply failures to a fixed, allow-listed category vocabulary so that
/// diagnostic records are never keyed by a transient, URL-bearing, or exception-derived string;
/// the key vocabulary stays auditable and low-entropy.
/// </summary>
internal static class UpdateFailureClassifier
{
    /// <summary>Classify the failure into one of the fixed categories enumerated below.</summary>
    internal static string Category(Exception error)
    {
        // Walks the InnerException chain and returns the first recognized type, so wrapped errors
        // still classify.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException http)
            {
                var status = (int?)http.StatusCode;
                // Only 4xx and 5xx codes become http_NNN, e.g. 404 gives "http_404"; any other or
                // missing code counts as network.
                if (status is >= 400 and <= 599) return $"http_{status}";
                return "network";
            }
            // Velopack's checksum failure type, matched by full name.
            if (current.GetType().FullName == "Velopack.Exceptions.ChecksumFailedException") return "checksum";
            // Cancellation is reported as timeout, because both come out of the same wait.
            if (current is OperationCanceledException or TimeoutException) return "timeout";
            if (current is SocketException) return "network";
            if (current is UnauthorizedAccessException) return "permission";
            // Tested after UnauthorizedAccessException and the more specific types above, so those
            // keep their own category.
            if (current is IOException) return "io";
        }
        return "other";
    }

    /// <summary>Fixed allow-list of log keys this client emits: updates.(check|download|apply).&lt;category&gt;.</summary>
    internal static bool IsAllowedKey(string key)
    {
        // Accepts exactly three dot-separated parts, e.g. "updates.download.http_503".
        var parts = key.Split('.');
        if (parts.Length != 3 || parts[0] != "updates" ||
            parts[1] is not ("check" or "download" or "apply")) return false;
        var category = parts[2];
        if (category is "network" or "checksum" or "timeout" or "permission" or "io" or "other") return true;
        // "http_" plus three digits gives length 8, and the code must lie in 400..599, matching
        // what Category can produce.
        return category.Length == 8 && category.StartsWith("http_", StringComparison.Ordinal) &&
               int.TryParse(category.AsSpan(5), out var status) && status is >= 400 and <= 599;
    }
}
