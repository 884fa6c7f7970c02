using System.Text.Json;
using System.Text.Json.Nodes;

namespace WaveLinkControl.Windows.Diagnostics;

internal static partial class DiagnosticBundleWriter
{
    /// <summary>
    /// Rebuilds one log line from allowlisted parts only: the time, severity, an allowlisted event
    /// and category, and from the details (nested ones included) count keys with numbers, states,
    /// methods and versions. Messages, exceptions, paths, names and addresses never pass. A line
    /// that is not JSON or whose event is not allowlisted yields null.
    /// </summary>
    internal static string? SanitizeLogLine(string line)
    {
        JsonObject? entry;
        try { entry = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { return null; }
        if (entry?["event"] is not JsonValue eventValue || !eventValue.TryGetValue<string>(out var eventName) || !Events.Contains(eventName)) return null;
        var result = new JsonObject();
        if (entry["timestamp"] is JsonValue time && time.TryGetValue<DateTimeOffset>(out var timestamp)) result["timestamp"] = timestamp;
        if (entry["severity"] is JsonValue severityValue && severityValue.TryGetValue<string>(out var severity) && severity is "trace" or "information" or "warning" or "error") result["severity"] = severity;
        if (entry["category"] is JsonValue categoryValue && categoryValue.TryGetValue<string>(out var category) && Categories.Contains(category)) result["category"] = category;
        result["event"] = eventName;
        var details = new JsonObject();
        Collect(entry["details"], details);
        if (details.Count > 0) result["details"] = details;
        return result.ToJsonString();
    }

    private static void Collect(JsonNode? node, JsonObject details)
    {
        if (node is not JsonObject source) return;
        foreach (var (key, value) in source)
        {
            if (value is JsonObject nested) { Collect(nested, details); continue; }
            if (value is not JsonValue leaf) continue;
            // Core logs its counts as text, so a whole number written as a string counts too.
            if (Counts.Contains(key) && leaf.GetValueKind() == JsonValueKind.Number) details[key] = leaf.DeepClone();
            else if (Counts.Contains(key) && leaf.TryGetValue<string>(out var digits) && long.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var count)) details[key] = count;
            else if (leaf.TryGetValue<string>(out var text) && (States.Contains(text) || Methods.Contains(text)
                // A dotted address would pass as a version, so versions count only under a version key.
                || IsVersion(text) && key.Contains("version", StringComparison.OrdinalIgnoreCase))) details[key] = text;
        }
    }
}
