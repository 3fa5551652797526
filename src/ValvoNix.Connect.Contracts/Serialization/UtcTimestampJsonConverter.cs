/*
 * Reads and writes timestamps that must be UTC strings with a literal Z, with or without fractions
 * up to seven digits; an offset such as +01:00 matches neither format.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Serialization;

/// <summary>
/// An RFC 3339 timestamp in UTC ("2026-01-02T03:04:05Z", fractions allowed); any other offset is refused.
/// </summary>
public sealed class UtcTimestampJsonConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// "F" digits are optional, so ".5" and ".1234567" are both accepted, and the first format
    /// covers whole seconds.
    /// </summary>
    private static readonly string[] Formats =
        ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"];

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Both styles give a value with a zero offset, whichever format matched.
        if (reader.TokenType != JsonTokenType.String ||
            !DateTimeOffset.TryParseExact(reader.GetString(), Formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset value))
            throw new JsonException("A timestamp must be RFC 3339 in UTC.");
        return value;
    }

    /// <summary>
    /// Always writes the fractional format, which shows only the digits the value needs, so the
    /// text reads back through the same formats.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UtcDateTime.ToString(Formats[1], CultureInfo.InvariantCulture));
}
