using System.Security.Cryptography;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>One semantic P-256 ES256 verifier shared by every independent JOSE envelope consumer.</summary>
internal static class EcdsaP256
{
    public static bool VerifyJose(in ECParameters publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        using var ecdsa = ECDsa.Create(publicKey);
        // JOSE ES256 carries a raw 64-byte r||s signature, not DER, so the fixed-field format is
        // required.
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
