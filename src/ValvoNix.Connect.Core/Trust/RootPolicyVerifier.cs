using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>Enforces application binding and signer authorization semantics for already verified policies.</summary>
public static class RootPolicyVerifier
{
    /// <summary>Validates cryptographically verified root-policy semantics without mutating its inputs.</summary>
    /// <param name="policy">Policy to validate after signature verification.</param>
    /// <param name="expectedAppId">Application identifier the policy must bind to.</param>
    /// <returns>Accepted policy or a semantic policy failure.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="policy"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="expectedAppId"/> is null or empty.</exception>
    public static VerificationResult<RootPolicy> Validate(RootPolicy policy, string expectedAppId)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentException.ThrowIfNullOrEmpty(expectedAppId);
        if (!string.Equals(policy.AppId, expectedAppId, StringComparison.Ordinal))
        {
            return VerificationResult<RootPolicy>.Reject(FailureReason.AppIdMismatch);
        }

        // AddYears(1) would throw past DateTimeOffset.MaxValue, so year 9999 caps at MaxValue.
        // Otherwise a policy issued at T may expire no later than T plus one year.
        DateTimeOffset maximumValidity = policy.IssuedAt.Year >= 9999 ? DateTimeOffset.MaxValue : policy.IssuedAt.AddYears(1);
        // Threshold must be at least 2 and no more than the root key count, so one key never
        // suffices and the threshold stays reachable.
        if (policy.Threshold < 2 || policy.Threshold > policy.RootKeys.Count ||
            policy.ExpiresAt <= policy.IssuedAt || policy.ExpiresAt > maximumValidity)
        {
            return SemanticFailure();
        }
        HashSet<string> rootKeyIds = new(StringComparer.Ordinal);
        HashSet<PublicJwk> rootKeys = new();
        foreach (RootKey rootKey in policy.RootKeys)
        {
            // A duplicate kid or a duplicate key is rejected, so one key cannot count twice toward
            // the threshold.
            if (!rootKeyIds.Add(rootKey.Kid) || !rootKeys.Add(rootKey.PublicKey))
            {
                return SemanticFailure();
            }
        }
        HashSet<string> signerIds = new(StringComparer.Ordinal);
        for (int current = 0; current < policy.Signers.Count; current++)
        {
            SignerAuthorization authorization = policy.Signers[current];
            // Signer keys must differ from every root key. Each signer window must be non-empty
            // and end no later than the policy.
            if (!signerIds.Add(authorization.Kid) || rootKeys.Contains(authorization.PublicKey) ||
                authorization.ExpiresAt <= authorization.NotBefore || authorization.ExpiresAt > policy.ExpiresAt)
            {
                return SemanticFailure();
            }
            // Signers sharing a channel and epoch may not have overlapping windows. Windows are
            // half-open, so one ending exactly when another starts is allowed.
            for (int prior = 0; prior < current; prior++)
            {
                SignerAuthorization previous = policy.Signers[prior];
                if (previous.Channel == authorization.Channel && previous.ConfigEpoch == authorization.ConfigEpoch &&
                    previous.NotBefore < authorization.ExpiresAt && authorization.NotBefore < previous.ExpiresAt)
                {
                    return SemanticFailure();
                }
            }
        }

        try
        {
            // Both sets are built only for the canonical key and kid length checks, and their
            // ArgumentException becomes RootPolicyInvalid.
            _ = CreateRootKeySet(policy);
            _ = CreateSignerKeySet(policy);
        }
        catch (ArgumentException)
        {
            return SemanticFailure();
        }

        return VerificationResult<RootPolicy>.Accept(policy);
    }

    /// <summary>Finds the policy-scoped authorization for a signer key identifier and validates configuration context.</summary>
    /// <param name="policy">Verified policy that contains consumer app and signer authorizations.</param>
    /// <param name="keyId">Signer key identifier from the signed configuration protected header.</param>
    /// <param name="config">Verified endpoint configuration whose app identifier, channel, epoch, and span are rechecked.</param>
    /// <returns>Authorization result carrying the authorized signer entry, or failure remains preserved in SignerUnknown or SignerNotInPolicy.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="policy"/> or <paramref name="config"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="keyId"/> is null or empty.</exception>
    public static VerificationResult<SignerAuthorization> AuthorizeSigner(RootPolicy policy, string keyId, EndpointConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return AuthorizeSigner(
            policy,
            keyId,
            config.AppId,
            config.Channel,
            config.ConfigEpoch,
            config.IssuedAt,
            config.ExpiresAt);
    }

    internal static VerificationResult<SignerAuthorization> AuthorizeSigner(
        RootPolicy policy,
        string keyId,
        string appId,
        ConfigChannel channel,
        int configEpoch,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        // Kids are matched ordinally. Validate guarantees kids are unique, so the first match is
        // the only one.
        SignerAuthorization? authorization = policy.Signers.FirstOrDefault(candidate => candidate.Kid == keyId);
        if (authorization is null)
        {
            return VerificationResult<SignerAuthorization>.Reject(FailureReason.SignerUnknown);
        }

        // The config's issue time must fall in [NotBefore, ExpiresAt). Its expiry may equal, but
        // not pass, both the signer's and the policy's expiry.
        if (policy.AppId != appId || authorization.Channel != channel || authorization.ConfigEpoch != configEpoch ||
            authorization.NotBefore > issuedAt || issuedAt >= authorization.ExpiresAt ||
            expiresAt > authorization.ExpiresAt || expiresAt > policy.ExpiresAt)
        {
            return VerificationResult<SignerAuthorization>.Reject(FailureReason.SignerNotInPolicy);
        }

        return VerificationResult<SignerAuthorization>.Accept(authorization);
    }

    /// <summary>Creates the exact root-key trust set declared by a policy.</summary>
    /// <param name="policy">Root policy containing the root key list to build a key set from.</param>
    /// <returns>Trusted key set keyed by kid.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="policy"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Policy contains duplicate or non-canonical keys.</exception>
    public static TrustedKeySet CreateRootKeySet(RootPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return TrustedKeySet.Create(policy.RootKeys.Select(key => new KeyValuePair<string, PublicJwk>(key.Kid, key.PublicKey)));
    }

    /// <summary>Creates the exact signer-key trust set declared by a policy.</summary>
    /// <param name="policy">Root policy containing signer authorization keys to build a key set from.</param>
    /// <returns>Trusted key set keyed by signer kid.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="policy"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Policy contains duplicate or non-canonical keys.</exception>
    public static TrustedKeySet CreateSignerKeySet(RootPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return TrustedKeySet.Create(policy.Signers.Select(signer => new KeyValuePair<string, PublicJwk>(signer.Kid, signer.PublicKey)));
    }

    private static VerificationResult<RootPolicy> SemanticFailure() =>
        VerificationResult<RootPolicy>.Reject(FailureReason.RootPolicyInvalid);
}
