using System.Net;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Fetches signed artifacts from one bootstrap source, each path resolved against the source's address. A 404
/// or 410 is not found; any other answer, or none, is a failure. When the source itself gives no answer, the
/// factory-shipped copy of the source's own artifact (its config asset), if the app carries one, is served.
/// </summary>
public sealed class HttpConfigTransport(HttpClient client, Uri source, byte[]? asset = null) : IConfigTransport
{
    /// <summary>
    /// 256 KiB, that is 262,144 bytes; an artifact of that size is accepted, one byte more fails.
    /// </summary>
    private const int MaxArtifactBytes = 256 * 1024;
    private readonly HttpClient _client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly Uri _source = source ?? throw new ArgumentNullException(nameof(source));

    public async ValueTask<ArtifactFetchResult> FetchAsync(string relativePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(relativePath);
        var address = new Uri(_source, relativePath);
        try
        {
            using HttpResponseMessage response = await _client
                .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                return ArtifactFetchResult.NotFound();
            // A declared length over the cap fails before any body is read; a missing length is
            // left to the bounded read below.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaxArtifactBytes)
                return ArtifactFetchResult.Failed();
            // One byte past the cap is read so an oversized body shows up as 262,145 bytes instead
            // of being cut to a plausible artifact.
            byte[] artifact = await HttpEndpointProbe.ReadBoundedAsync(response.Content, MaxArtifactBytes + 1, cancellationToken)
                .ConfigureAwait(false);
            // An empty body is a failure, not an empty artifact.
            return artifact.Length is 0 or > MaxArtifactBytes ? ArtifactFetchResult.Failed() : ArtifactFetchResult.Found(artifact);
        }
        catch (Exception error) when (error is HttpRequestException or IOException ||
            error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only a transport failure or a client timeout lands here; the caller's own
            // cancellation propagates. The shipped asset stands in only when the path resolved to
            // the source address itself; any other path fails.
            return asset is not null && address == _source ? ArtifactFetchResult.Found(asset) : ArtifactFetchResult.Failed();
        }
    }
}
