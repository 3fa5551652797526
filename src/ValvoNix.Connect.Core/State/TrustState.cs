using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Core.State;

/// <summary>
/// Bounds every field read from the file before it is trusted: the transition count, the endpoint id length,
/// the artifact size and the 32-byte SHA-256. The encoder applies the same check, so a state it rejects is
/// refused before it is sealed rather than reported corrupt on the next load.
/// </summary>
public sealed record TrustState
{
    internal const int Sha256Length = 32;
    public const int MaxRootTransitions = 256;
    internal const int MaxEndpointIdLength = 32;

    public required int FormatVersion { get; init; }

    /// <summary>
    /// Accepted root artifacts; at most <see cref="MaxRootTransitions"/>, each within the artifact size bound.
    /// </summary>
    public required IReadOnlyList<ReadOnlyMemory<byte>> RootTransitions { get; init; }

    /// <summary>
    /// Latch for an observed root conflict; while set, no last working endpoint may be recorded. Omitted
    /// from the file when false and not required, so states written without it are still readable.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RootConflictObserved { get; init; }

    public required AcceptedConfigRecord? AcceptedConfig { get; init; }

    public required HighWaterMark? HighWaterMark { get; init; }

    public required LastWorkingEndpoint? LastWorkingEndpoint { get; init; }

    /// <summary>The last trusted time, as a UTC instant in whole seconds.</summary>
    public required DateTimeOffset LastTrustedTime { get; init; }

    /// <summary>
    /// The single rule set shared by the encoder and the decoder. A false result makes Decode
    /// report the file corrupt and makes TryEncode refuse the state. Without an accepted config,
    /// the high-water mark carries no signing digest and no endpoint may be recorded. With one,
    /// epoch and version start at 1.
    /// </summary>
    internal bool IsConsistent()
    {
        // The artifact digest is recomputed from the bytes on every call, so a stored hash that no
        // longer matches its artifact fails here.
        return FormatVersion == TrustStateCodec.CurrentFormatVersion
            && RootTransitions is not null
            && RootTransitions.Count <= MaxRootTransitions
            && HighWaterMark is not null
            && IsWholeUtcSecond(LastTrustedTime)
            && !(RootConflictObserved && LastWorkingEndpoint is not null)
            && RootTransitions.All(root => IsArtifactSize(root.Length))
            && (AcceptedConfig is null
                ? HighWaterMark.SigningInputSha256 is null && HighWaterMark.ConfigEpoch >= 0 && HighWaterMark.ConfigVersion >= 0 && LastWorkingEndpoint is null
                : IsArtifactSize(AcceptedConfig.Artifact.Length)
                    && AcceptedConfig.ArtifactSha256.Length == Sha256Length
                    && CryptographicOperations.FixedTimeEquals(SHA256.HashData(AcceptedConfig.Artifact.Span), AcceptedConfig.ArtifactSha256.Span)
                    && HighWaterMark.SigningInputSha256 is { Length: Sha256Length } && HighWaterMark.ConfigEpoch >= 1 && HighWaterMark.ConfigVersion >= 1
                    && (LastWorkingEndpoint is null || LastWorkingEndpoint.IsConsistent()));
    }

    /// <summary>
    /// Inclusive bounds, so an empty artifact always fails and 65536 bytes is the largest that
    /// passes.
    /// </summary>
    private static bool IsArtifactSize(int length)
        => length is >= 1 and <= 65536;

    /// <summary>
    /// The offset must be exactly zero, so 12:00 +01:00 fails even though it is a valid instant.
    /// Ticks must divide by 10,000,000, so 12:00:00.5 fails.
    /// </summary>
    internal static bool IsWholeUtcSecond(DateTimeOffset value) => value.Offset == TimeSpan.Zero && value.Ticks % TimeSpan.TicksPerSecond == 0;
}

public sealed record AcceptedConfigRecord
{
    public required ReadOnlyMemory<byte> Artifact { get; init; }

    /// <summary>SHA-256 over Artifact; checked against it whenever the state is validated.</summary>
    public required ReadOnlyMemory<byte> ArtifactSha256 { get; init; }
}

public sealed record HighWaterMark
{
    /// <summary>
    /// Zero is consistent only while no config is accepted, and must be at least 1 once one is.
    /// Negative values never pass.
    /// </summary>
    public required int ConfigEpoch { get; init; }

    public required int ConfigVersion { get; init; }

    /// <summary>
    /// The SHA-256 of the accepted bundle's signed bytes. Null for a high-water mark that carries no
    /// accepted bundle.
    /// </summary>
    public required ReadOnlyMemory<byte>? SigningInputSha256 { get; init; }
}

public sealed record LastWorkingEndpoint
{
    public required string EndpointId { get; init; }

    public required DateTimeOffset At { get; init; }

    internal bool IsConsistent()
    {
        // The length counts UTF-16 code units, so the limit of 32 applies to chars, not encoded
        // bytes.
        return EndpointId is { Length: >= 1 and <= TrustState.MaxEndpointIdLength } && TrustState.IsWholeUtcSecond(At);
    }
}
