using System.Threading;
using System.Threading.Tasks;

namespace ValvoNix.Connect.Core.Resolution;

public interface IConfigTransport {
    /// <summary>
    /// The returned ValueTask must be awaited only once.
    /// </summary>
    ValueTask<ArtifactFetchResult> FetchAsync(string relativePath, CancellationToken cancellationToken);
}
