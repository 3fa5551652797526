/*
 * Probes an endpoint's health path with one GET, returning the status, headers and a bounded body
 * whatever the status code is, and leaving it to EndpointProbeResponse to judge them. TLS
 * handshake failures and other transport failures become two separate results, while cancellation
 * propagates to the caller. ReadBoundedAsync is shared with the config transport and the support
 * client.
 */
using System.Net.Http.Headers;
using System.Security.Authentication;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Asks an endpoint's health path over HTTPS: status, content type, declared length, Retry-After and at most one
/// byte more of the body than <see cref="EndpointProbeResponse.MaxBodyBytes"/>, so that an oversized body is seen.
/// A failed TLS handshake and any other transport failure are told apart.
/// </summary>
public sealed class HttpEndpointProbe(HttpClient client) : IEndpointProbe
{
    private readonly HttpClient _client = client ?? throw new ArgumentNullException(nameof(client));

    public async ValueTask<EndpointProbeResponse> ProbeAsync(EndpointDescriptor endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // The health path is resolved under Uri rules, so a path starting with "/" replaces the
        // origin's own path, and an absolute one replaces the origin.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(endpoint.Origin), endpoint.HealthPath));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using HttpResponseMessage response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // Reading one byte past the maximum lets an oversized body show up as exactly
            // MaxBodyBytes + 1 bytes without the rest being read.
            byte[] body = await ReadBoundedAsync(response.Content, EndpointProbeResponse.MaxBodyBytes + 1, cancellationToken)
                .ConfigureAwait(false);
            return EndpointProbeResponse.Http(
                (int)response.StatusCode,
                response.Content.Headers.ContentType?.ToString(),
                body,
                response.Content.Headers.ContentLength,
                RetryAfter(response.Headers.RetryAfter));
        }
        catch (HttpRequestException error) when (error.InnerException is AuthenticationException)
        {
            // A failed handshake comes as HttpRequestException wrapping AuthenticationException;
            // this clause has to stay ahead of the general one, or it would be reported as a
            // network error.
            return EndpointProbeResponse.TlsFailure();
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            return EndpointProbeResponse.NetworkError();
        }
    }

    /// <summary>
    /// Fills a buffer of the given limit until it is full or the stream ends, then returns only the
    /// bytes read; with a limit of 4097, a 10000-byte body gives 4097 bytes and a 12-byte body
    /// gives 12.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken cancellationToken)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[limit];
        int read = 0, count;
        while (read < limit && (count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false)) > 0)
            read += count;
        return buffer[..read];
    }

    private TimeSpan? RetryAfter(RetryConditionHeaderValue? header)
    {
        // A relative delta wins; otherwise the date is turned into a delay from now. A date 30 s
        // ahead gives 30 s, a past date gives zero, and no header gives null.
        TimeSpan? delay = header?.Delta ?? (header?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        return delay is { } value ? (value > TimeSpan.Zero ? value : TimeSpan.Zero) : null;
    }
}
