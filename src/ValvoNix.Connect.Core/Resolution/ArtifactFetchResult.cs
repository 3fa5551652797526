/*
 * Holds the outcome of an artifact fetch as a status plus bytes. Only the three factory methods
 * can build it, and only Found is given a payload.
 */
using ValvoNix.Connect.Contracts;

namespace ValvoNix.Connect.Core.Resolution;

public sealed class ArtifactFetchResult
{
    private ArtifactFetchResult(
        ArtifactFetchStatus status,
        ReadOnlyMemory<byte> artifact)
    {
        Status = status;
        Artifact = artifact;
    }

    public ArtifactFetchStatus Status { get; }
    public ReadOnlyMemory<byte> Artifact { get; }

    public static ArtifactFetchResult Found(ReadOnlyMemory<byte> artifact)
    {
        return new ArtifactFetchResult(ArtifactFetchStatus.Found, artifact);
    }

    public static ArtifactFetchResult NotFound()
    {
        // NotFound and Failed both leave Artifact as default, an empty memory, so callers must
        // branch on Status rather than on Artifact's length.
        return new ArtifactFetchResult(ArtifactFetchStatus.NotFound, default);
    }

    public static ArtifactFetchResult Failed()
    {
        return new ArtifactFetchResult(ArtifactFetchStatus.Failed, default);
    }
}

public enum ArtifactFetchStatus { Found, NotFound, Failed }
