using System.Threading;
using System.Threading.Tasks;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.Resolution;

public interface IEndpointProbe {
    ValueTask<EndpointProbeResponse> ProbeAsync(EndpointDescriptor endpoint, CancellationToken cancellationToken);
}

/// <summary>
/// Http is 0, so a default ProbeResponseKind reads as Http.
/// </summary>
public enum ProbeResponseKind {
    Http,
    NetworkError,
    TlsFailure
}
