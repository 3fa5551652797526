/*
 * Carries one probe's classified outcome. The private constructor and three factories keep it
 * consistent: only Success sets Healthy, only Invalid sets HealthFailure with outcome
 * InvalidHealth, and only Failure can carry RetryAfter.
 */
namespace ValvoNix.Connect.Core.Resolution;

using System;
using System.Diagnostics.CodeAnalysis;
using ValvoNix.Connect.Contracts.Errors;

/// <summary>Observed endpoint outcome without URLs, addresses, request URIs or credentials.</summary>
public sealed class EndpointProbeResult
{
    private EndpointProbeResult(ProbeOutcome outcome,HealthyEndpoint? healthy=null,FailureReason? healthFailure=null,TimeSpan? retryAfter=null)
    {Outcome=outcome;Healthy=healthy;HealthFailure=healthFailure;RetryAfter=retryAfter;}
    public ProbeOutcome Outcome{get;}
    public HealthyEndpoint? Healthy{get;}
    public FailureReason? HealthFailure{get;}
    /// <summary>A usable Retry-After request, present only for a retryable response.</summary>
    public TimeSpan? RetryAfter{get;}
    /// <summary>
    /// True only for results built by Success, and tells the compiler Healthy is non-null in that
    /// branch.
    /// </summary>
    [MemberNotNullWhen(true,nameof(Healthy))]public bool IsHealthy=>Healthy is not null;
    internal static EndpointProbeResult Success(HealthyEndpoint healthy)=>new(ProbeOutcome.Healthy,healthy);
    internal static EndpointProbeResult Failure(ProbeOutcome outcome,TimeSpan? retryAfter=null)=>new(outcome,retryAfter:retryAfter);
    internal static EndpointProbeResult Invalid(FailureReason reason)=>new(ProbeOutcome.InvalidHealth,healthFailure:reason);
}
