/*
 * Probes one candidate under a deadline and turns what comes back into an EndpointProbeResult,
 * reporting each result to the optional observers. ProbeAsync races the request against an
 * optional DNS check on the origin's host, then maps cancellation to Cancelled or Timeout. The
 * request either runs a two-step portal check or hands the transport response to the static
 * Classify. Classify checks transport kind, status, content type and size before judging the
 * health body.
 */
namespace ValvoNix.Connect.Core.Resolution;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;

/// <summary>Turns one response into non-sensitive candidate evidence.</summary>
/// <remarks>Timeout, cancellation, transport errors, TLS failures, HTTP status, content type, size, JSON shape and health-body evidence remain distinct.</remarks>
public sealed class EndpointProber(IEndpointProbe probe, TimeProvider timeProvider, string appId, int supportedSchemaVersion, int supportedApiContractVersion, Action<ResolverDiagnostic>? diagnostics = null, Action<string, ProbeOutcome>? probeObserved = null, Func<string, CancellationToken, Task<IReadOnlyList<IPAddress>>>? resolveHost = null)
{
    private readonly IEndpointProbe _probe=probe??throw new ArgumentNullException(nameof(probe));
    private readonly TimeProvider _timeProvider=timeProvider??throw new ArgumentNullException(nameof(timeProvider));
    private readonly string _appId=string.IsNullOrEmpty(appId)?throw new ArgumentException("An app id is required.",nameof(appId)):appId;
    public async ValueTask<EndpointProbeResult> ProbeAsync(EndpointDescriptor endpoint,TimeSpan timeout,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout,TimeSpan.Zero);
        // The deadline runs on the injected TimeProvider. Operations sits one link further down,
        // so the losing task can be cancelled without touching the caller's or the deadline's
        // token.
        using var deadline=new CancellationTokenSource(timeout,this._timeProvider);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,deadline.Token);
        using var operations=CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
        EndpointProbeResult result;
        try
        {
            // A link can bypass a transport that does not itself observe the token. The deadline
            // is therefore a caller contract, not advisory while waiting for the transport task.
            var answer=RequestAsync(endpoint,operations.Token);
            var filtered=IsFilteredAsync(endpoint,operations.Token);
            // The filter wins only if it finishes first and answers true; if it answers false, or
            // the request finishes first, the request's result is used.
            if (ReferenceEquals(await Task.WhenAny(answer,filtered).ConfigureAwait(false),filtered)
                && await filtered.ConfigureAwait(false))
            {
                await operations.CancelAsync().ConfigureAwait(false);
                // The abandoned request may still fault; this continuation runs only in that case
                // and reads its exception, so the failure is observed.
                _=answer.ContinueWith(static task=>task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion|
                        TaskContinuationOptions.NotOnCanceled|
                        TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                result=EndpointProbeResult.Failure(ProbeOutcome.NetworkError);
            }
            else result=await answer.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return Reported(endpoint,EndpointProbeResult.Failure(!cancellationToken.IsCancellationRequested&&deadline.IsCancellationRequested?ProbeOutcome.Timeout:ProbeOutcome.Cancelled)); }
        finally { await operations.CancelAsync().ConfigureAwait(false); }
        // A completed answer is still discarded if either token has fired. Caller cancellation
        // outranks the deadline, as in the catch above, which reports Timeout only when the
        // deadline fired and the caller did not cancel.
        if (cancellationToken.IsCancellationRequested||deadline.IsCancellationRequested) return Reported(endpoint,EndpointProbeResult.Failure(cancellationToken.IsCancellationRequested?ProbeOutcome.Cancelled:ProbeOutcome.Timeout));
        return Reported(endpoint, result);
    }
    private async Task<EndpointProbeResult> RequestAsync(EndpointDescriptor endpoint,CancellationToken cancellationToken)
    {
        // Endpoints matched by PortalPagesHealth take the two-request portal check instead of the
        // single health probe.
        if (PortalPagesHealth.Applies(endpoint)) return await ProbeDirectPortalAsync(endpoint,cancellationToken).ConfigureAwait(false);
        return Classify(
            await _probe.ProbeAsync(endpoint,cancellationToken).ConfigureAwait(false),
            endpoint,
            _appId,
            supportedSchemaVersion,
            supportedApiContractVersion);
    }
    private async Task<bool> IsFilteredAsync(EndpointDescriptor endpoint,CancellationToken cancellationToken)
    {
        // No resolver, a ConfigurationMain endpoint or an origin that is not an absolute URI all
        // count as not filtered.
        if (resolveHost is null
            || endpoint.Class is EndpointClass.ConfigurationMain
            || !Uri.TryCreate(endpoint.Origin,UriKind.Absolute,out var uri))
            return false;
        // The IDN host form is resolved; an empty address list or any resolver exception,
        // cancellation included, yields false, so this task never faults.
        try
        {
            var addresses=await resolveHost(uri.IdnHost,cancellationToken).ConfigureAwait(false);
            return addresses.Count>0
                && Telemetry.DnsProbe.Classify(addresses) is "private" or "loopback" or "reserved";
        }
        catch (Exception) { return false; } // network_error still carries the exact transport owner
    }
    private async ValueTask<EndpointProbeResult> ProbeDirectPortalAsync(EndpointDescriptor endpoint,CancellationToken cancellationToken)
    {
        // The sign-in path must answer 200 with text/html; only then is the login path tried,
        // which must answer 405 with a JSON type.
        var first=endpoint with { HealthPath=PortalPagesHealth.SignInPath };
        var firstFailure=DirectPortalFailure(await _probe.ProbeAsync(first,cancellationToken).ConfigureAwait(false),200,IsHtml);
        if (firstFailure is not null) return firstFailure;
        var second=endpoint with { HealthPath=PortalPagesHealth.LoginPath };
        var secondFailure=DirectPortalFailure(await _probe.ProbeAsync(second,cancellationToken).ConfigureAwait(false),405,IsJson);
        if (secondFailure is not null) return secondFailure;
        // With MaxMode PortalPages this fails with FilteringUnknown even after both checks pass;
        // otherwise the mode is Api for MaxMode Api and Both for any other value.
        if (endpoint.MaxMode==ServiceMode.PortalPages) return EndpointProbeResult.Invalid(FailureReason.FilteringUnknown);
        // The endpoint is a complete exposure, including its portal half. A tenant-specific
        // Auth health URL on the base host is therefore evidence for the API itself too.
        return EndpointProbeResult.Success(new HealthyEndpoint(endpoint.MaxMode==ServiceMode.Api?ServiceMode.Api:ServiceMode.Both,true,null));
    }
    private static EndpointProbeResult? DirectPortalFailure(
        EndpointProbeResponse response,
        int expectedStatus,
        Func<string?,bool> isExpectedMediaType)
    {
        switch (response.Kind)
        {
            case ProbeResponseKind.NetworkError: return EndpointProbeResult.Failure(ProbeOutcome.NetworkError);
            case ProbeResponseKind.TlsFailure: return EndpointProbeResult.Failure(ProbeOutcome.TlsFailure);
        }
        // Arms apply in order: 5xx and 429 keep Retry-After, any 3xx is a redirect, and any other
        // status or media mismatch is HttpError. Null means the step passed; a 405 with
        // application/problem+json passes the login step.
        return response.StatusCode switch
        {
            >=500 and <=599 => EndpointProbeResult.Failure(ProbeOutcome.ServerError,response.RetryAfter),
            429 => EndpointProbeResult.Failure(ProbeOutcome.RateLimited,response.RetryAfter),
            >=300 and <=399 => EndpointProbeResult.Failure(ProbeOutcome.Redirected),
            _ when response.StatusCode!=expectedStatus || !isExpectedMediaType(response.ContentType)
                => EndpointProbeResult.Failure(ProbeOutcome.HttpError),
            _ => null
        };
    }
    private static bool IsHtml(string? contentType)
    {
        if (contentType is null) return false;
        // Text after the first semicolon is dropped and the rest trimmed, so "Text/HTML;
        // charset=utf-8" counts as HTML.
        var value=contentType.AsSpan();var parameters=value.IndexOf(';');
        if (parameters>=0) value=value[..parameters];
        return value.Trim().Equals("text/html".AsSpan(),StringComparison.OrdinalIgnoreCase);
    }
    private EndpointProbeResult Reported(EndpointDescriptor endpoint,EndpointProbeResult result)
    {
        // Every outcome, Healthy and Cancelled included, reaches the observer. Diagnostics get
        // failures other than Cancelled, with Timeout, NetworkError and TlsFailure labelled
        // transport failures and the rest rejections.
        probeObserved?.Invoke(endpoint.Id,result.Outcome);
        if (!result.IsHealthy && result.Outcome!=ProbeOutcome.Cancelled)
            diagnostics?.Invoke(new(ResolverOperation.ProbeEndpoint,result.Outcome is ProbeOutcome.Timeout or ProbeOutcome.NetworkError or ProbeOutcome.TlsFailure
                ?ResolverDiagnosticKind.TransportFailure:ResolverDiagnosticKind.Rejected,
                result.HealthFailure,endpoint.Id,result.Outcome));
        return result;
    }
    public static EndpointProbeResult Classify(EndpointProbeResponse response,EndpointDescriptor endpoint,string appId,int supportedSchemaVersion,int supportedApiContractVersion)
    {
        ArgumentNullException.ThrowIfNull(response);
        switch (response.Kind)
        {
            case ProbeResponseKind.NetworkError: return EndpointProbeResult.Failure(ProbeOutcome.NetworkError);
            case ProbeResponseKind.TlsFailure: return EndpointProbeResult.Failure(ProbeOutcome.TlsFailure);
        }
        // Retry-After is kept only for ServerError and RateLimited.
        if (ClassifyHeaders(response.StatusCode,response.ContentType,response.ContentLength) is { } headerFailure)
            return EndpointProbeResult.Failure(headerFailure,headerFailure is ProbeOutcome.ServerError or ProbeOutcome.RateLimited?response.RetryAfter:null);
        // The header step sees only a declared Content-Length, which may be absent; this checks
        // the body actually received.
        if (response.Body.Length>EndpointProbeResponse.MaxBodyBytes) return EndpointProbeResult.Failure(ProbeOutcome.BodyTooLarge);
        // The body is judged only for a 2xx JSON response within the limit, and a rejection
        // carries its FailureReason into Invalid.
        var verified=HealthResponseEvaluator.Evaluate(response.Body.Span,endpoint,appId,supportedSchemaVersion,supportedApiContractVersion);
        return verified.IsAccepted
            ? EndpointProbeResult.Success(verified.Value)
            : EndpointProbeResult.Invalid(verified.Failure!.Value);
    }
    /// <summary>
    /// Any status outside 2xx, 3xx, 429 and 5xx, such as 404, is HttpError. A 2xx passes only as
    /// JSON within the declared limit; a missing length compares false and passes here.
    /// </summary>
    public static ProbeOutcome? ClassifyHeaders(int statusCode,string? contentType,long? contentLength)=>statusCode switch
    {
        >=500 and <=599 => ProbeOutcome.ServerError,
        >=300 and <=399 => ProbeOutcome.Redirected,
        429 => ProbeOutcome.RateLimited,
        >=200 and <=299 => !IsJson(contentType)?ProbeOutcome.NotJson
            :(contentLength>EndpointProbeResponse.MaxBodyBytes?ProbeOutcome.BodyTooLarge:null),
        _ => ProbeOutcome.HttpError
    };

    private static bool IsJson(string? contentType)
    {
        if (contentType is null) return false;
        var value=contentType.AsSpan();var parameters=value.IndexOf(';');
        if (parameters>=0) value=value[..parameters];
        // Accepts application/json and any application/...+json type, case-insensitively after
        // dropping parameters: "application/health+json; charset=utf-8" passes, text/json does
        // not.
        value=value.Trim();
        return value.Equals("application/json".AsSpan(),StringComparison.OrdinalIgnoreCase)
            || (value.StartsWith("application/".AsSpan(),StringComparison.OrdinalIgnoreCase)
                && value.EndsWith("+json".AsSpan(),StringComparison.OrdinalIgnoreCase));
    }
}
