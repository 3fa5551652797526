using System.Text.Json;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Trust;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>One verified successor root: its policy, its root keys, the signed artifact and its payload.</summary>
public sealed record RootTransition(RootPolicy Policy, TrustedKeySet Keys, ReadOnlyMemory<byte> Artifact, ReadOnlyMemory<byte> Payload)
{
    /// <summary>Whether <paramref name="artifact"/> carries this transition's policy, signed by the root before it.</summary>
    public bool MatchesArtifact(byte[] artifact, RootPolicy previous)
    {
        VerificationResult<VerifiedGeneralJws> verified =
            JwsGeneralVerifier.Verify(artifact, RootPolicyVerifier.CreateRootKeySet(previous), previous.Threshold);
        return verified.IsAccepted && verified.Value.Payload.Span.SequenceEqual(Payload.Span);
    }
}

/// <summary>
/// The factory root and the successor roots verified after it, oldest first. Immutable: appending makes a new chain.
/// </summary>
public sealed class RootChain
{
    private readonly byte[] _factoryJson;

    private RootChain(RootPolicy factoryRoot, byte[] factoryJson, TrustedKeySet factoryKeys, IReadOnlyList<RootTransition> transitions)
    {
        FactoryRoot = factoryRoot;
        _factoryJson = factoryJson;
        FactoryKeys = factoryKeys;
        Transitions = transitions;
    }

    public RootPolicy FactoryRoot { get; }
    private TrustedKeySet FactoryKeys { get; }
    public IReadOnlyList<RootTransition> Transitions { get; }
    public RootPolicy NewestRoot => Transitions.Count == 0 ? FactoryRoot : Transitions[^1].Policy;
    public TrustedKeySet NewestKeys => Transitions.Count == 0 ? FactoryKeys : Transitions[^1].Keys;
    public DateTimeOffset LastRootIssuedAt => NewestRoot.IssuedAt;

    public static VerificationResult<RootChain> CreateFactory(RootPolicy factoryRoot, string appId)
    {
        ArgumentNullException.ThrowIfNull(factoryRoot);
        VerificationResult<RootPolicy> validated = RootPolicyVerifier.Validate(factoryRoot, appId);
        if (!validated.IsAccepted)
            return VerificationResult<RootChain>.Reject(validated.Failure.Value);
        return VerificationResult<RootChain>.Accept(new RootChain(factoryRoot,
            JsonSerializer.SerializeToUtf8Bytes(factoryRoot, ContractsJsonContext.Default.RootPolicy),
            RootPolicyVerifier.CreateRootKeySet(factoryRoot), []));
    }

    public RootChain Append(RootPolicy policy, TrustedKeySet keys, byte[] artifact, ReadOnlySpan<byte> payload) =>
        new(FactoryRoot, _factoryJson, FactoryKeys, [.. Transitions, new RootTransition(policy, keys, artifact, payload.ToArray())]);

    /// <summary>The chain as it stood with only its first <paramref name="transitionCount"/> transitions.</summary>
    public RootChain Prefix(int transitionCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(transitionCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(transitionCount, Transitions.Count);
        return new(FactoryRoot, _factoryJson, FactoryKeys, [.. Transitions.Take(transitionCount)]);
    }

    /// <summary>Whether this chain starts from the same factory root and holds every root of <paramref name="other"/>, in order.</summary>
    public bool Extends(RootChain other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return _factoryJson.AsSpan().SequenceEqual(other._factoryJson) &&
            other.Transitions.Count <= Transitions.Count &&
            other.Transitions.Select((transition, index) => transition.Payload.Span.SequenceEqual(Transitions[index].Payload.Span))
                .All(same => same);
    }

    /// <summary>Whether the stored root artifacts are, byte for byte, the first transitions of this chain.</summary>
    public bool ExtendsArtifacts(IReadOnlyList<ReadOnlyMemory<byte>> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        return artifacts.Count <= Transitions.Count &&
            artifacts.Select((artifact, index) => artifact.Span.SequenceEqual(Transitions[index].Artifact.Span)).All(same => same);
    }
}
