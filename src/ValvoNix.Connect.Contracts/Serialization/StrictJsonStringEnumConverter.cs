/*
 * Maps enum members to wire names and back through two tables built once per enum type by
 * reflection over its public static fields. Reading accepts only a string whose name is in the
 * table, compared with case. Writing refuses any value that has no named member.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Serialization;

/// <summary>
/// Reads and writes an enum as its wire name ([JsonStringEnumMemberName], else the member's name).
/// Strict: a number, a name of another case or an unknown name is refused.
/// </summary>
public sealed class StrictJsonStringEnumConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// Ordinal keys, so "active" does not match a wire name of "Active".
    /// </summary>
    private static readonly Dictionary<string, TEnum> ByName = new(StringComparer.Ordinal);
    private static readonly Dictionary<TEnum, string> ByValue = [];

    static StrictJsonStringEnumConverter()
    {
        foreach (FieldInfo field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            string name = field.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name ?? field.Name;
            var value = (TEnum)field.GetValue(null)!;
            // Add throws when two members share a wire name, and the type then fails to
            // initialize.
            ByName.Add(name, value);
            // TryAdd keeps the first name for members that share a numeric value, so writing an
            // alias always gives the first member's name.
            ByValue.TryAdd(value, name);
        }
    }

    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException($"{typeof(TEnum).Name} must be a string.");
        string name = reader.GetString()!;
        return ByName.TryGetValue(name, out TEnum value)
            ? value
            : throw new JsonException($"'{name}' is not a {typeof(TEnum).Name}.");
    }

    /// <summary>
    /// A value with no member of its own, such as a cast number, throws instead of being written as
    /// a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        writer.WriteStringValue(ByValue.TryGetValue(value, out string? name)
            ? name
            : throw new JsonException($"{value} is not a named {typeof(TEnum).Name}."));
}
