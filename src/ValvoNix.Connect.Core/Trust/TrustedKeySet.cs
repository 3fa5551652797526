using System.Collections.Frozen;
using System.Security.Cryptography;
using ValvoNix.Connect.Contracts.Trust;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>Immutable policy-scoped map from exact JSON key identifiers to public keys accepted for JWS verification.</summary>
public sealed class TrustedKeySet
{
    /// <summary>
    /// Each P-256 affine coordinate is exactly 32 bytes.
    /// </summary>
    private const int CoordinateBytes = 32;
    internal const int MaxKeyIdLength = 64;
    private readonly FrozenDictionary<string, ECParameters> _keys;

    private TrustedKeySet(FrozenDictionary<string, ECParameters> keys)
    {
        _keys = keys;
    }

    /// <summary>Builds a trusted key set from key-value pairs with canonical public key checks.</summary>
    /// <param name="keys">Enumerable source of key ids and public EC P-256 keys to accept.</param>
    /// <returns>A newly created immutable <see cref="TrustedKeySet"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="keys"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A key id is empty, too long, duplicated, or a public JWK is non-canonical.</exception>
    public static TrustedKeySet Create(IEnumerable<KeyValuePair<string, PublicJwk>> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        Dictionary<string, ECParameters> validated = new(StringComparer.Ordinal);
        foreach ((string keyId, PublicJwk jwk) in keys)
        {
            // ToParameters runs before TryAdd, so an invalid key throws its own error even when
            // its kid is also a duplicate.
            if (string.IsNullOrEmpty(keyId) || keyId.Length > MaxKeyIdLength || !validated.TryAdd(keyId, ToParameters(keyId, jwk)))
            {
                throw new ArgumentException($"Key id '{keyId}' is empty, too long, or duplicated.", nameof(keys));
            }
        }

        // The ordinal comparer makes lookups exact, with no case or whitespace variants.
        return new TrustedKeySet(validated.ToFrozenDictionary(StringComparer.Ordinal));
    }

    /// <summary>Attempts to resolve a key identifier without permitting case or whitespace variants.</summary>
    /// <param name="keyId">Exact key identifier from a protected header or policy lookup.</param>
    /// <param name="key">ECDsa public parameters when key exists in this set.</param>
    /// <returns><see langword="true"/> when key identifier exists.</returns>
    internal bool TryGetKey(string keyId, out ECParameters key)
    {
        return _keys.TryGetValue(keyId, out key);
    }

    private static ECParameters ToParameters(string keyId, PublicJwk jwk)
    {
        ArgumentNullException.ThrowIfNull(jwk);
        // Only EC P-256 keys whose coordinates decode canonically to exactly 32 bytes are
        // accepted.
        if (jwk.Kty != "EC" || jwk.Crv != "P-256" ||
            !Base64UrlCanonical.TryDecode(jwk.X, out byte[] x) || x.Length != CoordinateBytes ||
            !Base64UrlCanonical.TryDecode(jwk.Y, out byte[] y) || y.Length != CoordinateBytes)
        {
            throw new ArgumentException($"Key '{keyId}' is not a canonical EC P-256 public key.", nameof(jwk));
        }

        ECParameters parameters = new()
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = x, Y = y },
        };
        // Importing the point into ECDsa rejects points not on the curve. The instance is disposed
        // at once and serves only as this check.
        try
        {
            using ECDsa _ = ECDsa.Create(parameters);
        }
        catch (Exception exception) when (
            exception is CryptographicException or PlatformNotSupportedException {
                // Some platforms wrap the curve failure in PlatformNotSupportedException. Only
                // that wrapped form is mapped to ArgumentException.
                InnerException: CryptographicException,
            })
        {
            throw new ArgumentException($"Key '{keyId}' is not a valid P-256 point.", nameof(jwk), exception);
        }

        return parameters;
    }
}
