/*
 * Keeps one hold-off record per endpoint id and origin, so descriptors that share an id but differ
 * in origin are tracked apart. Record classifies a probe result, updates the failure, open and
 * success counters under one lock, and may start or lengthen a hold. RemainingHold, IsProbeAllowed
 * and ConsecutiveSuccesses read that state. Holds are timed with the injected TimeProvider's
 * timestamps, not the wall clock.
 */
namespace ValvoNix.Connect.Core.Resolution;

using System;
using System.Collections.Generic;
using System.Threading;
using ValvoNix.Connect.Contracts.Config;

/// <summary>Tracks per-candidate hold-off without cross-request mutable resolver state.</summary>
public sealed class EndpointCircuitBreaker(TimeProvider timeProvider,Random? random=null)
{
    private readonly TimeProvider _timeProvider=timeProvider??throw new ArgumentNullException(nameof(timeProvider));
    private readonly Random _random=random??Random.Shared;
    /// <summary>
    /// Every dictionary and Circuit access happens under this lock; only Record adds entries and
    /// nothing removes them.
    /// </summary>
    private readonly Lock _gate=new();private readonly Dictionary<(string Id,string Origin),Circuit> _circuits=[];

    /// <summary>
    /// Any outcome not listed throws, so a new ProbeOutcome member fails here until it is given a
    /// decision.
    /// </summary>
    public static FailureDecision Classify(ProbeOutcome outcome)=>outcome switch
    {
        ProbeOutcome.Healthy=>FailureDecision.Healthy,
        ProbeOutcome.Cancelled=>FailureDecision.NoFailover,
        // TLS is authentic negative evidence: only THIS origin leaves candidacy.
        ProbeOutcome.TlsFailure=>FailureDecision.Quarantine,
        ProbeOutcome.RateLimited=>FailureDecision.BackOff,
        ProbeOutcome.Timeout or ProbeOutcome.NetworkError or ProbeOutcome.Redirected or ProbeOutcome.ServerError
            or ProbeOutcome.HttpError or ProbeOutcome.NotJson or ProbeOutcome.BodyTooLarge or ProbeOutcome.InvalidHealth
            =>FailureDecision.Suspect,
        _=>throw new ArgumentOutOfRangeException(nameof(outcome),outcome,"Every probe outcome needs a deliberate decision.")
    };

    /// <summary>The HTTP response owner of the edge readiness rule. Only a 5xx is ambiguous edge evidence;
    /// it is the caller's narrow idempotent read-through, not a prober-side second request.</summary>
    public static FailureDecision ClassifyResponse(int statusCode)=>statusCode switch
    {
        >=500 and <=599 => FailureDecision.CheckReadiness,
        429 => FailureDecision.BackOff,
        _ => FailureDecision.NoFailover
    };

    public bool IsProbeAllowed(EndpointDescriptor endpoint)=>RemainingHold(endpoint)<=TimeSpan.Zero;

    /// <summary>How long this candidate stays out of contention. A quarantine returns the
    /// threshold-sized hold-off that drives failover; <see cref="TimeSpan.Zero"/> means eligible.</summary>
    public TimeSpan RemainingHold(EndpointDescriptor endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        using (_gate.EnterScope()) return _circuits.TryGetValue((endpoint.Id,endpoint.Origin),out var circuit)?Remaining(circuit):TimeSpan.Zero;
    }

    public CircuitTransition Record(EndpointDescriptor endpoint,EndpointProbeResult result,ResolverPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(endpoint);ArgumentNullException.ThrowIfNull(result);ArgumentNullException.ThrowIfNull(policy);
        var decision=Classify(result.Outcome);
        var key=(endpoint.Id,endpoint.Origin);
        using (_gate.EnterScope())
        {
            if (!_circuits.TryGetValue(key,out var circuit))
            {
                // A non-failover result for an unseen candidate creates no entry, so the
                // dictionary grows only for candidates with real evidence.
                if (decision is FailureDecision.NoFailover) return new(decision,false,TimeSpan.Zero);
                _circuits.Add(key,circuit=new());
            }
            if (decision is FailureDecision.Healthy)
            {
                // Success clears failures, opens and any hold at once, so the next failure
                // restarts at the first back-off step; Successes saturates at int.MaxValue instead
                // of wrapping.
                circuit.Failures=0;circuit.Opens=0;circuit.Hold=TimeSpan.Zero;
                circuit.Successes=circuit.Successes==int.MaxValue?int.MaxValue:circuit.Successes+1;
                return new(decision,false,TimeSpan.Zero);
            }
            // A non-failover result on a known candidate changes nothing and reports its current
            // remaining hold.
            if (decision is FailureDecision.NoFailover) return new(decision,false,Remaining(circuit));
            circuit.Successes=0;
            bool failoverRequired=false;
            TimeSpan generated=TimeSpan.Zero;
            switch (decision)
            {
                case FailureDecision.BackOff:
                    // A rate limit always opens a hold, doubling per open, but never demands
                    // failover.
                    generated=Backoff(++circuit.Opens,policy);
                    break;
                case FailureDecision.Suspect:
                    // Suspects accumulate: with FailureThreshold 3, the first two return no hold
                    // and no failover, and the third trips failover and opens a back-off.
                    failoverRequired=++circuit.Failures>=policy.FailureThreshold;
                    generated=failoverRequired?Backoff(++circuit.Opens,policy):TimeSpan.Zero;
                    break;
                case FailureDecision.Quarantine:
                    // One quarantine raises the count to at least the threshold, so any later
                    // suspect also requires failover.
                    circuit.Failures=Math.Max(circuit.Failures+1,policy.FailureThreshold);
                    failoverRequired=true;generated=Backoff(++circuit.Opens,policy);
                    break;
            }
            // Retry-After is capped at MaxBackoffSeconds and wins only when longer than the
            // generated back-off: 3600 seconds with a 900-second maximum becomes 900.
            var requested=result.RetryAfter is {} value?TimeSpan.FromSeconds(Math.Min(value.TotalSeconds,policy.MaxBackoffSeconds)):TimeSpan.Zero;
            var hold=generated>requested?generated:requested;
            // A hold is replaced only by a longer one, so a short back-off never cuts a running
            // hold short; replacing it restarts the clock from now.
            if (hold>Remaining(circuit))
            {
                circuit.HeldSince=_timeProvider.GetTimestamp();
                circuit.Hold=hold;
                circuit.ServerRequested=result.Outcome is ProbeOutcome.RateLimited or ProbeOutcome.ServerError;
            }
            return new(decision,failoverRequired,Remaining(circuit));
        }
    }
    public int ConsecutiveSuccesses(EndpointDescriptor endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        using (_gate.EnterScope())
            return _circuits.TryGetValue((endpoint.Id,endpoint.Origin),out var circuit)?circuit.Successes:0;
    }

    /// <summary>Clears locally suspected holds after an OS network-change signal, while retaining holds
    /// set for rate-limit or server-error responses.</summary>
    public void ResetForNetworkChange()
    {
        using (_gate.EnterScope())
        {
            foreach (var circuit in _circuits.Values)
            {
                circuit.Successes=0;
                if (circuit.ServerRequested) continue;
                circuit.Failures=0;circuit.Opens=0;circuit.Hold=TimeSpan.Zero;
            }
        }
    }
    /// <summary>
    /// CircuitOpenSeconds doubles per open, with the exponent capped at 16, times up to 20% jitter,
    /// then capped at MaxBackoffSeconds; 30 seconds at opens 3 gives 120 to 144 seconds before the
    /// cap.
    /// </summary>
    private TimeSpan Backoff(int opens,ResolverPolicy policy)=>TimeSpan.FromSeconds(Math.Min(policy.CircuitOpenSeconds*Math.Pow(2,Math.Min(opens-1,MaxDoublings))*(1+MaxJitter*_random.NextDouble()),policy.MaxBackoffSeconds));
    private TimeSpan Remaining(Circuit circuit)
    {
        // Hold minus time since HeldSince, floored at zero; a new circuit has a zero hold and
        // reports zero.
        var remaining=circuit.Hold-_timeProvider.GetElapsedTime(circuit.HeldSince);
        return remaining>TimeSpan.Zero?remaining:TimeSpan.Zero;
    }
    private const double MaxJitter=.2;private const int MaxDoublings=16;
    private sealed class Circuit{public int Failures,Opens,Successes;public long HeldSince;public TimeSpan Hold;public bool ServerRequested;}
}

/// <summary>A per-request circuit decision, including back-off that did not yet require failover.</summary>
public sealed record CircuitTransition(FailureDecision Decision,bool FailoverRequired,TimeSpan Hold);
