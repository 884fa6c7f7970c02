/*
 * Shared serializer settings for the wire format: web defaults, camelCase names, nulls left out
 * when writing, compact output, and three converters. BridgeActionConverter is listed before the
 * general enum converter because the first converter that handles a type wins, so bridge actions
 * get its lenient reading. Timestamps travel as fractional seconds from ReferenceDate.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaveLinkControl.Core.Protocol;

public static class WireJson
{
    public static readonly JsonSerializerOptions Options = CreateOptions();

    public static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new BridgeActionConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase), new SwiftReferenceDateTimeOffsetConverter() },
    };
}

public sealed class BridgeActionConverter : JsonConverter<BridgeAction>
{
    public override BridgeAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String) throw new JsonException("Expected a bridge action string.");
        // Matching ignores case. A name that matches no member becomes Unknown instead of failing,
        // while null or non-string tokens throw.
        return Enum.TryParse<BridgeAction>(reader.GetString(), ignoreCase: true, out var value) ? value : BridgeAction.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, BridgeAction value, JsonSerializerOptions options) =>
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}

public sealed class SwiftReferenceDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public static readonly DateTimeOffset ReferenceDate = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Fractional seconds are kept: 90.5 reads as one minute and thirty and a half seconds after
    /// ReferenceDate.
    /// </summary>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var seconds)
            ? ReferenceDate.AddSeconds(seconds)
            : throw new JsonException("Expected Swift reference-date seconds.");

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        var seconds = (value.ToUniversalTime() - ReferenceDate).TotalSeconds;
        // The round-trip format with invariant culture writes a '.' decimal point and enough
        // digits to read back the same double.
        writer.WriteRawValue(seconds.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
    }
}
