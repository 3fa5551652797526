/*
 * One resolver event for a diagnostics sink, with optional failure reason, endpoint ID and probe
 * outcome.
 */
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record ResolverDiagnostic(
    ResolverOperation Operation,
    ResolverDiagnosticKind Kind,
    FailureReason? Failure = null,
    string? EndpointId = null,
    ProbeOutcome? Probe = null);
