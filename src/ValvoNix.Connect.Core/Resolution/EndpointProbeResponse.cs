/*
 * Captures the result of probing an endpoint: either an HTTP reply with status, content type, body
 * and optional length and retry delay, or a network or TLS failure with no reply. The private
 * constructor forces callers through the factories, which check the optional numbers before
 * building.
 */
namespace ValvoNix.Connect.Core.Resolution;

public sealed class EndpointProbeResponse
{
    public const int MaxBodyBytes = 16 * 1024;

    private EndpointProbeResponse(
        ProbeResponseKind kind,
        int statusCode,
        string? contentType,
        ReadOnlyMemory<byte> body,
        long? contentLength,
        TimeSpan? retryAfter)
    {
        Kind = kind;
        StatusCode = statusCode;
        ContentType = contentType;
        Body = body;
        ContentLength = contentLength;
        RetryAfter = retryAfter;
    }

    public ProbeResponseKind Kind { get; }
    public int StatusCode { get; }
    public string? ContentType { get; }
    public ReadOnlyMemory<byte> Body { get; }
    public long? ContentLength { get; }
    public TimeSpan? RetryAfter { get; }

    public static EndpointProbeResponse Http(
        int statusCode,
        string? contentType,
        ReadOnlyMemory<byte> body,
        long? contentLength = null,
        TimeSpan? retryAfter = null)
    {
        // A null length skips the check, and a negative one throws, so any stored ContentLength is
        // zero or more.
        if (contentLength is { } length)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(length);
        }

        if (retryAfter is { } delay)
        {
            // A zero delay passes, and any negative delay throws ArgumentOutOfRangeException.
            ArgumentOutOfRangeException.ThrowIfLessThan(delay, TimeSpan.Zero);
        }

        return new EndpointProbeResponse(
            ProbeResponseKind.Http,
            statusCode,
            contentType,
            body,
            contentLength,
            retryAfter);
    }

    public static EndpointProbeResponse NetworkError()
    {
        // Status code 0 with no content type, body, length or delay marks that no HTTP reply
        // arrived. Kind is what tells this apart from a TLS failure.
        return new EndpointProbeResponse(
            ProbeResponseKind.NetworkError,
            0,
            null,
            default,
            null,
            null);
    }

    public static EndpointProbeResponse TlsFailure()
    {
        return new EndpointProbeResponse(
            ProbeResponseKind.TlsFailure,
            0,
            null,
            default,
            null,
            null);
    }
}
