/*
 * Accepted health check result: mode ceiling, auth readiness, optional data timestamp.
 */
using ValvoNix.Connect.Contracts;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record HealthyEndpoint(
    ServiceMode Ceiling,
    bool AuthReady,
    DateTimeOffset? DataAsOf = null);
