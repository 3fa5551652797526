using System.Text.Json;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>
/// The protected header every signed artifact carries: exactly <c>alg</c> ES256, the expected <c>typ</c>
/// and a <c>kid</c>; any other member, a duplicate or another value is refused.
/// </summary>
public static class JwsProtectedHeader
{
    public static VerificationResult<string> Parse(byte[] header, string expectedType)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentException.ThrowIfNullOrEmpty(expectedType);
        string? alg = null, typ = null, kid = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(header);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Reject();
            foreach (JsonProperty member in document.RootElement.EnumerateObject())
            {
                if (member.Value.ValueKind != JsonValueKind.String)
                    return Reject();
                switch (member.Name)
                {
                    case "alg" when alg is null: alg = member.Value.GetString(); break;
                    case "typ" when typ is null: typ = member.Value.GetString(); break;
                    case "kid" when kid is null: kid = member.Value.GetString(); break;
                    default: return Reject();
                }
            }
        }
        catch (JsonException)
        {
            return Reject();
        }
        return alg == "ES256" && typ == expectedType && kid is { Length: > 0 and <= TrustedKeySet.MaxKeyIdLength }
            ? VerificationResult<string>.Accept(kid)
            : Reject();
    }

    private static VerificationResult<string> Reject() => VerificationResult<string>.Reject(FailureReason.UnsupportedHeader);
}
