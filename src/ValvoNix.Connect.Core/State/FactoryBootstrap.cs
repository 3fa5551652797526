/*
 * Turns factory-supplied JSON into a validated bootstrap: app identity, channel, profile, root
 * policy with floor epoch and version, and an ordered list of source URLs. Any structural problem
 * maps to a rejection reason instead of an exception.
 */
using System.Text;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.State;

/// <summary>Selection and factory root data bound into the app.</summary>
/// <param name="AppId">The app identity.</param>
/// <param name="Channel">The bound channel.</param>
/// <param name="Profile">The bound profile.</param>
/// <param name="Trust">The justified factory trust data.</param>
/// <param name="Sources">Ordered bootstrap sources.</param>
public sealed record FactoryBootstrap(
    string AppId,
    ConfigChannel Channel,
    ConfigProfile Profile,
    FactoryTrustData Trust,
    IReadOnlyList<Uri> Sources)
{
    private const int SupportedSchemaVersion = 1;
    private const int MaxSources = 6;

    /// <summary>Parses and validates factory JSON into the Core-owned secure model.</summary>
    public static VerificationResult<FactoryBootstrap> Parse(ReadOnlySpan<byte> json)
    {
        VerificationResult<FactoryBootstrapDocument> parsed =
            PayloadParser.Parse(json, FactoryBootstrapJsonContext.Default.FactoryBootstrapDocument);
        if (!parsed.IsAccepted)
            return Reject(parsed.Failure!.Value);
        FactoryBootstrapDocument document = parsed.Value!;
        // The document is rejected unless it uses schema 1, has non-negative floors, and has
        // between 1 and 6 sources.
        if (document.SchemaVersion != SupportedSchemaVersion || document.FloorEpoch < 0
            || document.FloorVersion < 0 || document.Sources is null or { Count: < 1 or > MaxSources })
        {
            return Reject(FailureReason.BootstrapRejected);
        }
        HashSet<string> uniqueSources = new(StringComparer.Ordinal);
        // Sources must be non-null, pass the bootstrap URL check and be unique by ordinal
        // comparison of their original text, so case or spelling variants count as distinct. A
        // Public profile may not list any Private-scope source.
        foreach (FactorySource? source in document.Sources)
        {
            if (source is null
                || !StructuralValidator.IsBootstrapUrl(source.Url)
                || !uniqueSources.Add(source.Url.OriginalString))
            {
                return Reject(FailureReason.BootstrapRejected);
            }
            if (document.Profile == ConfigProfile.Public
                && source.NetworkScope == NetworkScope.Private)
            {
                return Reject(FailureReason.PrivateNetworkNotAllowed);
            }
        }
        // The embedded root element is serialized back to UTF-8 and parsed on its own as a
        // RootPolicy, so it goes through the same parser and structural validation as other
        // policies.
        VerificationResult<Contracts.Trust.RootPolicy> generic =
            PayloadParser.Parse<Contracts.Trust.RootPolicy>(
                Encoding.UTF8.GetBytes(document.Root.GetRawText()),
                ValvoNix.Connect.Contracts.Serialization.ContractsJsonContext.Default.RootPolicy);
        if (!generic.IsAccepted)
            return Reject(generic.Failure!.Value);
        VerificationResult<Contracts.Trust.RootPolicy> verifiedPolicy =
            StructuralValidator.Validate(generic.Value!);
        if (!verifiedPolicy.IsAccepted)
            return Reject(verifiedPolicy.Failure!.Value);
        // The factory chain is built only to confirm that the policy forms a valid chain for this
        // app id; the chain itself is discarded and only the validated policy is kept.
        VerificationResult<RootChain> factoryChain =
            RootChain.CreateFactory(verifiedPolicy.Value!, document.AppId);
        if (!factoryChain.IsAccepted)
            return Reject(factoryChain.Failure!.Value);
        // Source order is preserved from the document, since the sources are ordered.
        return VerificationResult<FactoryBootstrap>.Accept(new FactoryBootstrap(document.AppId,
            document.Channel, document.Profile, new(verifiedPolicy.Value!, document.FloorEpoch,
                document.FloorVersion),
            [.. document.Sources.Select(source => source.Url)]));
    }

    private static VerificationResult<FactoryBootstrap> Reject(FailureReason reason)
        => VerificationResult<FactoryBootstrap>.Reject(reason);
}
