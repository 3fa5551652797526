/*
 * Deserializes a payload through the given JSON type contract and wraps the outcome: a value is
 * accepted, while null or a JsonException is rejected as a malformed payload.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>Reads a verified payload through its strict JSON contract; any contract breach is a malformed payload.</summary>
public static class PayloadParser
{
    public static VerificationResult<T> Parse<T>(ReadOnlySpan<byte> json, JsonTypeInfo<T> typeInfo)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(typeInfo);
        try
        {
            T? value = JsonSerializer.Deserialize(json, typeInfo);
            // A document that is the literal null deserializes to null without throwing, hence
            // this separate rejection.
            return value is null
                ? VerificationResult<T>.Reject(FailureReason.PayloadMalformed)
                : VerificationResult<T>.Accept(value);
        }
        catch (JsonException)
        {
            return VerificationResult<T>.Reject(FailureReason.PayloadMalformed);
        }
    }
}
