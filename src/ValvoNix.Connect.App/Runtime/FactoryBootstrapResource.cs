/*
 * Reads the factory files embedded in the assembly as manifest resources and turns each into a
 * checked result, with nothing fetched over the network. Load parses the bootstrap first, and
 * LoadAuthProfiles and LoadDeployment both need that bootstrap, because its app id, channel and
 * profile are what the other files are checked against. An accepted deployment profile is also
 * kept in a shared static that CurrentDeployment reads. A resource missing from the assembly
 * throws, while a malformed one becomes a rejection, or null for the config assets.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core;
using ValvoNix.Connect.Core.Auth;
using ValvoNix.Connect.Core.Deployment;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Trust;

namespace ValvoNix.Connect.App.Runtime;

/// <summary>The deployment intent the app is built with: where it reports, its Windows feeds, other portals' origins.</summary>
public sealed record DeploymentProfile(
    IReadOnlyList<Uri> ReportOrigins,
    IReadOnlyList<Uri> WindowsFeedBases,
    IReadOnlyDictionary<string, string> TerminalOrigins);

/// <summary>Factory-shipped copies of sources' own artifacts, by source address.</summary>
public sealed class ConfigAssets(IReadOnlyDictionary<string, byte[]> assets)
{
    public bool TryGet(Uri source, [NotNullWhen(true)] out byte[]? asset) =>
        assets.TryGetValue(source.AbsoluteUri, out asset);
}

/// <summary>
/// Reads the factory data embedded in the app (Resources/Factory): the bootstrap with its factory root, the auth
/// profiles, the deployment profile and the config assets. Nothing here is fetched.
/// </summary>
public static class FactoryBootstrapResource
{
    /// <summary>
    /// Manifest resource names are this prefix plus the file name, for example
    /// "ValvoNix.Connect.Factory.factory-bootstrap.json".
    /// </summary>
    private const string Prefix = "ValvoNix.Connect.Factory.";
    /// <summary>
    /// Written only by an accepted LoadDeployment, through Volatile, so another thread reads either
    /// null or a fully built profile; a rejected load leaves the earlier profile in place.
    /// </summary>
    private static DeploymentProfile? _current;

    /// <summary>The deployment profile last loaded, or null before one is.</summary>
    public static DeploymentProfile? CurrentDeployment => Volatile.Read(ref _current);

    /// <summary>
    /// Hands the raw bytes to FactoryBootstrap.Parse, so every check on the bootstrap happens
    /// there.
    /// </summary>
    public static VerificationResult<FactoryBootstrap> Load() => FactoryBootstrap.Parse(Read("factory-bootstrap.json"));

    public static VerificationResult<AuthProfileRegistry> LoadAuthProfiles(FactoryBootstrap bootstrap)
    {
        ArgumentNullException.ThrowIfNull(bootstrap);
        // The registry is parsed against this bootstrap's app id, channel and profile.
        return AuthProfileRegistry.Parse(Read("auth-profiles.json"), bootstrap.AppId, bootstrap.Channel, bootstrap.Profile);
    }

    public static VerificationResult<DeploymentProfile> LoadDeployment(FactoryBootstrap bootstrap)
    {
        ArgumentNullException.ThrowIfNull(bootstrap);
        VerificationResult<DeploymentProfileDocument> parsed =
            PayloadParser.Parse(Read("deployment-profile.json"), FactoryBootstrapJsonContext.Default.DeploymentProfileDocument);
        if (!parsed.IsAccepted)
            return VerificationResult<DeploymentProfile>.Reject(parsed.Failure.Value);
        DeploymentProfileDocument document = parsed.Value;
        // Only schema 1 is read, and a profile built for another channel or profile is refused as
        // PartitionMismatch rather than used.
        if (document.SchemaVersion != 1 || document.Channel != bootstrap.Channel || document.Profile != bootstrap.Profile)
            return VerificationResult<DeploymentProfile>.Reject(FailureReason.PartitionMismatch);
        if (!TryHttps(document.ReportOrigins ?? [], out Uri[]? reports) || !TryHttps(document.WindowsFeedBases, out Uri[]? feeds))
            return VerificationResult<DeploymentProfile>.Reject(FailureReason.MalformedContract);
        // The terminal-origin keys are compared ordinally, so they are case-sensitive.
        var deployment = new DeploymentProfile(reports, feeds, document.TerminalOrigins.ToFrozenDictionary(StringComparer.Ordinal));
        Volatile.Write(ref _current, deployment);
        return VerificationResult<DeploymentProfile>.Accept(deployment);
    }

    /// <summary>The config assets, or null when the embedded file is not a map of source address to base64 artifact.</summary>
    public static ConfigAssets? LoadConfigAssets()
    {
        try
        {
            Dictionary<string, string>? encoded = JsonSerializer.Deserialize(Read("config-assets.json"),
                FactoryResourceJsonContext.Default.DictionaryStringString);
            // A JSON null yields null. Each key is normalized through AbsoluteUri to match how
            // TryGet looks it up, and each value is decoded from base64 here, so a bad entry fails
            // the whole load.
            return encoded is null ? null : new ConfigAssets(encoded.ToFrozenDictionary(
                pair => new Uri(pair.Key).AbsoluteUri, pair => Convert.FromBase64String(pair.Value), StringComparer.Ordinal));
        }
        catch (Exception error) when (error is JsonException or FormatException or UriFormatException)
        {
            // Only JSON, base64 and URI format errors become null; a resource missing from the
            // assembly still throws from Read.
            return null;
        }
    }

    private static bool TryHttps(IReadOnlyList<string> values, [NotNullWhen(true)] out Uri[]? uris)
    {
        // An invalid entry becomes null inside the array, so a single pass both converts and marks
        // it; an empty list gives an empty array and true.
        uris = [.. values.Select(value => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null!)];
        return !uris.Contains(null);
    }

    /// <summary>
    /// Copies the entire resource into memory, and throws InvalidOperationException when it is not
    /// embedded.
    /// </summary>
    private static byte[] Read(string name)
    {
        using Stream stream = typeof(FactoryBootstrapResource).Assembly.GetManifestResourceStream(Prefix + name)
            ?? throw new InvalidOperationException($"The factory resource {name} is not embedded.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class FactoryResourceJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
