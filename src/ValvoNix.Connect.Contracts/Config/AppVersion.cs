/*
 * A three-part version that parses strictly, compares numerically part by part and round-trips
 * through JSON as a "major.minor.patch" string.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Config;

/// <summary>
/// A client version "major.minor.patch", ordered numerically; on the wire a "1.2.3" string.
/// </summary>
[JsonConverter(typeof(AppVersionJsonConverter))]
public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    public static AppVersion Parse(string value)
    {
        string[] parts = value.Split('.');
        if (parts.Length != 3)
            throw new FormatException($"'{value}' is not a major.minor.patch version.");
        return new AppVersion(Part(parts[0]), Part(parts[1]), Part(parts[2]));

        // Each part has 1 to 9 ASCII digits, which keeps it within int, and has no leading zero
        // unless it is a single digit: "0.10.0" parses, "1.02.3" does not.
        int Part(string part) =>
            part.Length is > 0 and <= 9 && part.All(char.IsAsciiDigit) && (part.Length == 1 || part[0] != '0')
                ? int.Parse(part, CultureInfo.InvariantCulture)
                : throw new FormatException($"'{value}' is not a major.minor.patch version.");
    }

    /// <summary>
    /// Compares major, then minor, then patch as numbers, so 1.10.0 sorts after 1.9.9.
    /// </summary>
    public int CompareTo(AppVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Invariant culture gives the same text as Parse reads back, so Parse(v.ToString()) equals v.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}

public sealed class AppVersionJsonConverter : JsonConverter<AppVersion>
{
    public override AppVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON number such as 1.2 is refused; only a string token is read.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A version must be a string.");
        try
        {
            return AppVersion.Parse(reader.GetString()!);
        }
        catch (FormatException error)
        {
            // Rethrown as JsonException so the serializer reports a bad version the way it reports
            // any other malformed JSON.
            throw new JsonException(error.Message, error);
        }
    }

    public override void Write(Utf8JsonWriter writer, AppVersion value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
