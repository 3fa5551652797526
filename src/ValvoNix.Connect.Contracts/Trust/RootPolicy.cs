/*
 * Immutable records that describe a trust root: an elliptic-curve public key in JWK form, a key id
 * bound to that key, a versioned policy with a validity window, threshold, root keys and signers,
 * and a recovery bundle.
 */
using System.Text.Json;

namespace ValvoNix.Connect.Contracts.Trust;

public sealed record PublicJwk
{
    public required string Kty { get; init; }
    public required string Crv { get; init; }
    public required string X { get; init; }
    public required string Y { get; init; }
}

public sealed record RootKey
{
    public required string Kid { get; init; }
    public required PublicJwk PublicKey { get; init; }
}

public sealed record RootPolicy
{
    public required int SchemaVersion { get; init; }
    public required string AppId { get; init; }
    public required int RootVersion { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Only an int here; this record enforces no range and no relation to RootKeys.Count.
    /// </summary>
    public required int Threshold { get; init; }
    public required IReadOnlyList<RootKey> RootKeys { get; init; }
    public required IReadOnlyList<SignerAuthorization> Signers { get; init; }
}

public sealed record RecoveryBundle
{
    /// <summary>
    /// Roots stay raw JsonElement values, so each root's JSON is kept as parsed rather than mapped
    /// to RootPolicy.
    /// </summary>
    public required IReadOnlyList<JsonElement> Roots { get; init; }
    public required string Config { get; init; }
}
