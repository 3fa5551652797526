using System.Text.Json.Serialization;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Contracts.Trust;

/// <summary>
/// One rung of the delegation chain in a signed config document: the community key greenlights,
/// for a specific channel and config epoch, the public half of a separately-held signing key.
/// <para>
/// The delegation scopes the signer tightly: the resulting document can only ever be accepted for
/// the one channel it was authorised for, and the instant a newer <see cref="ConfigEpoch"/> is
/// accepted for that channel the older delegation falls out of consideration without needing to be
/// named in a revocation list first.
/// </para>
/// <para>
/// <see cref="NotBefore"/>/<see cref="ExpiresAt"/> are deliberately bounded: a delegated seed that
/// never expires would have the same problem as a community key that never does, and
/// <see cref="ExpiresAt"/> is what forces there to be a fresh delegation rather than the old one
/// running forever.
/// </para>
/// </summary>
public sealed record SignerAuthorization
{
    /// <summary>
    /// <see cref="JsonWebKeyThumbprint.Compute"/> of <see cref="PublicKey"/>, stored rather than
    /// recomputed so a reader can say which key a problem refers to without hashing.
    /// <see cref="SignedConfigReader"/> insists it still matches before trusting the authorisation.
    /// </summary>
    public required string Kid { get; init; }
    /// <summary>
    /// Only the public half travels in the document; the matching signing seed is held apart from
    /// it.
    /// </summary>
    public required PublicJwk PublicKey { get; init; }
    public required ConfigChannel Channel { get; init; }
    /// <summary>
    /// Counted per channel: a newer epoch accepted for this Channel retires this delegation, while
    /// other channels are unaffected.
    /// </summary>
    public required int ConfigEpoch { get; init; }
    /// <summary>
    /// Both bounds are required, so every delegation has a finite window.
    /// </summary>
    public required DateTimeOffset NotBefore { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
