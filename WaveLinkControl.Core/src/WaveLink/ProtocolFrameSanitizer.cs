/*
 * Turns one JSON frame at a time into a redacted log record: known protocol method names, property
 * keys, enum values, version strings and measurement numbers pass through, while other strings and
 * numbers are redacted or replaced by aliases. Sanitize parses the frame and works out its method,
 * either from the frame itself or by matching a response id to an earlier sent request. It then
 * walks the tree with Transform, which also fills a per-frame shape map from JSON path to type,
 * size and category. The alias maps persist across calls, so a value keeps the same alias for the
 * whole session until Clear resets them.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WaveLinkControl.Core.WaveLink;

public sealed class ProtocolFrameSanitizer
{
    /// <summary>
    /// Method names allowed verbatim; any other method string is reported as "unknown" and redacted
    /// inside the payload.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal) {
        "getApplicationInfo", "getChannels", "getMixes", "getInputDevices", "getOutputDevices",
        "setChannel", "setMix", "setInputDevice", "setOutputDevice", "addToChannel", "setSubscription",
        "channelsChanged", "channelChanged", "mixesChanged", "mixChanged", "inputDevicesChanged", "inputDeviceChanged",
        "outputDevicesChanged", "outputDeviceChanged", "focusedAppChanged", "levelMeterChanged" };
    /// <summary>
    /// Keys kept as they are; any other key is replaced by a field-N alias.
    /// </summary>
    private static readonly HashSet<string> Properties = new(StringComparer.Ordinal) {
        "jsonrpc", "id", "method", "params", "result", "error", "code", "message", "data",
        "channels", "channel", "mixes", "mix", "inputDevices", "outputDevices", "inputDevice", "outputDevice",
        "inputs", "outputs", "mainOutput", "outputDeviceId", "inputDeviceId", "outputId", "inputId", "channelId", "mixId",
        "appId", "appID", "apps", "name", "type", "deviceType", "isWaveDevice", "level", "isMuted", "image", "imgData",
        "iconData", "imageData", "isAppIcon", "effects", "dspEffects", "isEnabled", "gain", "micPcMix", "value",
        "min", "max", "stepSize", "isInverted", "version", "appVersion", "applicationVersion", "build", "interfaceRevision",
        "focusedAppChanged", "levelMeterChanged", "subId", "levelLeftPercentage", "levelRightPercentage", "left", "right",
        "unit", "isAvailable", "isConnected", "canSetGain", "sampleRate" };
    /// <summary>
    /// Values of type, deviceType or unit that pass through unchanged.
    /// </summary>
    private static readonly HashSet<string> Enums = new(StringComparer.Ordinal) {
        "input", "output", "channel", "mix", "unknown", "hardware", "software", "Hardware", "Software", "decibel",
        "percent", "dB" };
    /// <summary>
    /// Numeric properties logged exactly; numbers under other keys become aliases or 0.
    /// </summary>
    private static readonly HashSet<string> NumericProperties = new(StringComparer.Ordinal) {
        "level", "value", "min", "max", "stepSize", "interfaceRevision", "sampleRate", "levelLeftPercentage",
        "levelRightPercentage", "left", "right" };
    /// <summary>
    /// Value-to-alias maps shared by all frames, so the same raw identifier, name or unknown key
    /// maps to the same alias until Clear; Alias caps each at 4096 entries.
    /// </summary>
    private readonly Dictionary<string, string> identifiers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> names = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Sent request id to method, used to label responses that carry no method; capped at 1000
    /// entries, a reused id overwrites, and only Clear removes entries.
    /// </summary>
    private readonly Dictionary<int, string> requests = new();
    /// <summary>
    /// Keyed by raw number text, so 1 and 1.0 get separate aliases.
    /// </summary>
    private readonly Dictionary<string, int> numericIdentifiers = new(StringComparer.Ordinal);
    /// <summary>
    /// Rebuilt by Sanitize before each walk, so it only describes the latest frame.
    /// </summary>
    private JsonObject shape = new();

    /// <summary>
    /// Set when the frame was dropped whole, or when a node, depth or entry limit cut part of it.
    /// </summary>
    public bool LastFrameOmitted { get; private set; }
    private int nodes;

    /// <summary>
    /// Accepts two to four dot-separated digit groups within 32 characters: "1.2.3" passes, "1" and
    /// "1.2-beta" fail, and \z rejects a trailing newline.
    /// </summary>
    public static bool IsSafeVersion(string value) => value.Length <= 32
        && Regex.IsMatch(value, @"\A[0-9]{1,5}(\.[0-9]{1,6}){1,3}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Oversized or unparsable frames yield a summary with no payload, method or shape.
    /// </summary>
    public byte[] Sanitize(string direction, ReadOnlyMemory<byte> frame, int sequence, long elapsedMs, int maximumFrameBytes)
    {
        LastFrameOmitted = false;
        // Any direction other than "sent" counts as received, so the request table only fills from
        // outgoing frames.
        direction = direction == "sent" ? "sent" : "received";
        if (frame.Length > maximumFrameBytes) {
            LastFrameOmitted = true;
            return JsonSerializer.SerializeToUtf8Bytes(new { sequence, elapsedMs, direction, rawBytes = frame.Length, payloadOmitted = "frameTooLarge" });
        }
        JsonDocument document;
        try {
            document = JsonDocument.Parse(frame, new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException) {
            LastFrameOmitted = true;
            return JsonSerializer.SerializeToUtf8Bytes(new { sequence, elapsedMs, direction, rawBytes = frame.Length, payloadOmitted = "malformed" });
        }
        using (document) {
            var root = document.RootElement;
            string? transportMethod = null;
            // Example: sent {"id":7,"method":"getMixes"} stores 7 as getMixes; a later received
            // {"id":7,"result":...} has no method and is logged with method getMixes.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("method", out var transportValue) && transportValue.ValueKind == JsonValueKind.String) {
                var method = transportValue.GetString()!;
                transportMethod = Methods.Contains(method) ? method : "unknown";
                if (direction == "sent" && transportMethod != "unknown" && root.TryGetProperty("id", out var idValue)
                    && idValue.ValueKind == JsonValueKind.Number && idValue.TryGetInt32(out var requestId) && requests.Count < 1000) requests[requestId] = transportMethod;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var responseId)
                && responseId.ValueKind == JsonValueKind.Number && responseId.TryGetInt32(out var responseRequestId) && requests.TryGetValue(responseRequestId, out var correlatedMethod))
                transportMethod = correlatedMethod;
            // Reset before the walk, otherwise the previous frame's node count and paths would
            // carry over.
            nodes = 0;
            shape = new JsonObject();
            var payload = Transform(root, "$", "", 0);
            return JsonSerializer.SerializeToUtf8Bytes(new JsonObject {
                ["sequence"] = sequence,
                ["elapsedMs"] = elapsedMs,
                ["direction"] = direction,
                ["method"] = transportMethod,
                ["rawBytes"] = frame.Length,
                ["payload"] = payload,
                ["shape"] = shape
            });
        }
    }

    /// <summary>
    /// Returns the sanitized copy, or null when a limit is hit. The property argument is the raw
    /// key of the nearest object member and is passed unchanged into array elements, so items of an
    /// id array are still aliased.
    /// </summary>
    private JsonNode? Transform(JsonElement value, string path, string property, int depth)
    {
        // A node over the limit becomes null and its children are never visited.
        if (++nodes > 20000 || depth > 32) {
            LastFrameOmitted = true;
            shape[path] = new JsonObject { ["omitted"] = "nodeLimit", ["type"] = value.ValueKind.ToString() };
            return null;
        }
        switch (value.ValueKind) {
        case JsonValueKind.Object:
            var objectShape = new JsonObject();
            var entries = value.EnumerateObject().ToArray();
            shape[path] = new JsonObject { ["type"] = "object", ["count"] = entries.Length };
            // Only the first 2048 entries are transformed while count records the full size; the
            // raw name is passed on so the string and number rules match the real key even when
            // the path uses an alias.
            foreach (var entry in entries.Take(2048)) {
                var key = Properties.Contains(entry.Name) ? entry.Name : Alias(keys, entry.Name, "field");
                objectShape[key] = Transform(entry.Value, path + "." + key, entry.Name, depth + 1);
            }
            if (entries.Length > 2048) { LastFrameOmitted = true; shape[path]!["omittedEntries"] = entries.Length - 2048; }
            return objectShape;
        case JsonValueKind.Array:
            shape[path] = new JsonObject { ["type"] = "array", ["count"] = value.GetArrayLength() };
            var arrayShape = new JsonArray();
            var index = 0;
            foreach (var entry in value.EnumerateArray().Take(2048))
                arrayShape.Add(Transform(entry, path + "[" + index++.ToString() + "]", property, depth + 1));
            if (value.GetArrayLength() > 2048) { LastFrameOmitted = true; shape[path]!["omittedEntries"] = value.GetArrayLength() - 2048; }
            return arrayShape;
        case JsonValueKind.String:
            var text = value.GetString()!;
            string sanitized;
            // The first matching branch wins: data fields are blanked before the id rule runs, and
            // a protocol-looking value under the wrong key, such as "jsonrpc":"1.0", is redacted.
            var category = text.Length == 0 ? "empty" : "redacted";
            if (text.Length == 0) sanitized = string.Empty;
            else if (property is "imgData" or "iconData" or "imageData" or "data") { sanitized = "[artwork-or-data omitted]"; category = "omittedData"; }
            else if (property == "jsonrpc" && text == "2.0") { sanitized = text; category = "protocol"; }
            else if (property == "method" && Methods.Contains(text)) { sanitized = text; category = "protocol"; }
            else if (property is "appID" or "appId" && text == "EWL") { sanitized = text; category = "protocol"; }
            else if (property is "version" or "appVersion" or "applicationVersion" or "build" && IsSafeVersion(text)) { sanitized = text; category = "version"; }
            else if (property is "type" or "deviceType" or "unit" && Enums.Contains(text)) { sanitized = text; category = "protocol"; }
            else if (property == "id" || property.EndsWith("Id", StringComparison.Ordinal) || property.EndsWith("ID", StringComparison.Ordinal)) { sanitized = Alias(identifiers, text, "id"); category = "identifierAlias"; }
            else if (property == "name") { sanitized = Alias(names, text, "name"); category = "nameAlias"; }
            else sanitized = "[redacted]";
            // Length and byte count describe the original text, not the replacement.
            shape[path] = new JsonObject { ["type"] = "string", ["length"] = text.Length, ["utf8Bytes"] = System.Text.Encoding.UTF8.GetByteCount(text), ["category"] = category };
            return JsonValue.Create(sanitized);
        case JsonValueKind.Number:
            // Only the top-level id is kept verbatim so requests and responses can be matched in
            // the log; nested id numbers fall through to the alias branch.
            if (path == "$.id" || NumericProperties.Contains(property) || path.EndsWith(".error.code", StringComparison.Ordinal)) {
                shape[path] = new JsonObject { ["type"] = "number", ["category"] = "protocol" };
                return JsonNode.Parse(value.GetRawText());
            }
            if (property == "id" || property.EndsWith("Id", StringComparison.Ordinal) || property.EndsWith("ID", StringComparison.Ordinal)) {
                var raw = value.GetRawText();
                if (!numericIdentifiers.TryGetValue(raw, out var alias)) {
                    // The first new id becomes -1, the second -2; once 4096 are stored, every new
                    // id becomes 0 and is not recorded.
                    alias = numericIdentifiers.Count < 4096 ? -(numericIdentifiers.Count + 1) : 0;
                    if (alias != 0) numericIdentifiers[raw] = alias;
                }
                shape[path] = new JsonObject { ["type"] = "number", ["category"] = "identifierAlias" };
                return JsonValue.Create(alias);
            }
            // Any other number is logged as 0.
            shape[path] = new JsonObject { ["type"] = "number", ["category"] = "redactedNumber" };
            return JsonValue.Create(0);
        case JsonValueKind.True:
        case JsonValueKind.False:
            shape[path] = new JsonObject { ["type"] = "boolean" };
            return JsonValue.Create(value.GetBoolean());
        // Parsed documents only reach this branch with a JSON null.
        default:
            shape[path] = new JsonObject { ["type"] = "null" };
            return null;
        }
    }

    /// <summary>
    /// Reuses an existing alias, else numbers from the current count: a map with 2 entries gives
    /// "name-3". Past the cap or for values over 8192 characters it returns prefix-limit without
    /// storing, so all such values share one alias.
    /// </summary>
    private static string Alias(Dictionary<string, string> map, string value, string prefix)
    {
        if (map.TryGetValue(value, out var existing))
            return existing;
        if (map.Count >= 4096 || value.Length > 8192)
            return prefix + "-limit";
        var alias = prefix + "-" + (map.Count + 1).ToString(CultureInfo.InvariantCulture);
        map[value] = alias;
        return alias;
    }

    /// <summary>
    /// Resets cross-frame state; LastFrameOmitted keeps its last value until the next Sanitize.
    /// </summary>
    public void Clear()
    {
        identifiers.Clear();
        names.Clear();
        keys.Clear();
        requests.Clear();
        numericIdentifiers.Clear();
        shape = new JsonObject();
    }
}
