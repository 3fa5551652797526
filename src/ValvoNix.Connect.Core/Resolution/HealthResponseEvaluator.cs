/*
 * Decides whether an endpoint's health payload lets it be used, returning either a HealthyEndpoint
 * or a FailureReason. The checks run in a fixed order: parse, structural validation, schema
 * version, identity, then degraded mode. The first failure wins, so a payload that fails several
 * checks reports only the earliest.
 */
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Health;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

public static class HealthResponseEvaluator
{
    public const int HealthSchemaVersion = 1;
    public const int ApiContractVersion = 1;

    public static VerificationResult<HealthyEndpoint> Evaluate(
        ReadOnlySpan<byte> body,
        EndpointDescriptor endpoint,
        string appId,
        int supportedSchemaVersion,
        int supportedApiContractVersion)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrEmpty(appId);

        VerificationResult<AppHealthResponse> parsed = PayloadParser.Parse(
            body,
            ContractsJsonContext.Default.AppHealthResponse);
        if (!parsed.IsAccepted)
        {
            return VerificationResult<HealthyEndpoint>.Reject(parsed.Failure!.Value);
        }

        // Runs only on a successfully parsed value, so StructuralValidator never sees a null
        // payload, and its failure reason is passed through unchanged.
        VerificationResult<AppHealthResponse> validated = StructuralValidator.Validate(
            parsed.Value!);
        if (!validated.IsAccepted)
        {
            return VerificationResult<HealthyEndpoint>.Reject(validated.Failure!.Value);
        }

        AppHealthResponse health = validated.Value!;
        // Versions must match exactly, so a newer or older schema is rejected rather than
        // tolerated.
        if (health.SchemaVersion != supportedSchemaVersion)
        {
            return VerificationResult<HealthyEndpoint>.Reject(
                FailureReason.UnsupportedSchema);
        }

        // Ordinal comparisons make every ID match case-sensitive. A differing ApiContractVersion
        // is also reported as EndpointIdentityMismatch rather than as a separate reason.
        if (!string.Equals(health.AppId, appId, StringComparison.Ordinal)
            || !string.Equals(
                health.EnvironmentId,
                endpoint.EnvironmentId,
                StringComparison.Ordinal)
            || !string.Equals(
                health.DataRealmId,
                endpoint.DataRealmId,
                StringComparison.Ordinal)
            || !string.Equals(
                health.DeploymentId,
                endpoint.Id,
                StringComparison.Ordinal)
            || health.ApiContractVersion != supportedApiContractVersion)
        {
            return VerificationResult<HealthyEndpoint>.Reject(
                FailureReason.EndpointIdentityMismatch);
        }

        // Reject when either the reported mode or the endpoint's maximum mode is degraded.
        if (health.Mode == ServiceMode.Degraded
            || (endpoint.MaxMode == ServiceMode.Degraded))
        {
            return VerificationResult<HealthyEndpoint>.Reject(
                FailureReason.DegradedEndpoint);
        }

        // Degraded is already excluded here, so Maintenance on either side wins. For example,
        // reported Normal with MaxMode Maintenance gives Maintenance, and both Normal gives
        // Normal.
        return VerificationResult<HealthyEndpoint>.Accept(
            new HealthyEndpoint(
                health.Mode == ServiceMode.Maintenance
                    || endpoint.MaxMode == ServiceMode.Maintenance
                    ? ServiceMode.Maintenance
                    : ServiceMode.Normal,
                health.AuthReady,
                health.DataAsOfUtc));
    }
}
