// STAND-IN: the company's signing service, which cannot be had here. It makes P-256 keys and signs what the
// app's verifiers read, exactly as they expect: root policies as JWS JSON general serialization (one signature a
// root key), configs, update manifests and notices as JWS compact serialization by an authorized signer, all ES256.
// The stand-in server (Program.cs) and the tests sign through it.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Stubs;

/// <summary>A P-256 private key with the id it signs under.</summary>
public sealed class StubKey(string kid, ECDsa key) : IDisposable
{
    public string Kid { get; } = kid;
    public ECDsa Key { get; } = key;

    public static StubKey Create(string kid) => new(kid, ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static StubKey FromPem(string kid, string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return new(kid, key);
    }

    public PublicJwk PublicJwk
    {
        get
        {
            ECParameters parameters = Key.ExportParameters(false);
            return new PublicJwk
            {
                Kty = "EC", Crv = "P-256",
                X = Base64Url.EncodeToString(parameters.Q.X), Y = Base64Url.EncodeToString(parameters.Q.Y),
            };
        }
    }

    public RootKey RootKey => new() { Kid = Kid, PublicKey = PublicJwk };

    public void Dispose() => Key.Dispose();
}

public static class Signer
{
    public static byte[] Root(RootPolicy policy, params StubKey[] keys)
    {
        string payload = Base64Url.EncodeToString(Json(policy, ContractsJsonContext.Default.RootPolicy));
        var signatures = new JsonArray();
        foreach (StubKey key in keys)
        {
            string header = Header(JwsGeneralVerifier.Type, key);
            signatures.Add(new JsonObject { ["protected"] = header, ["signature"] = Sign(key, header + "." + payload) });
        }
        return Encoding.UTF8.GetBytes(new JsonObject { ["payload"] = payload, ["signatures"] = signatures }.ToJsonString());
    }

    public static byte[] Compact(byte[] payload, string type, StubKey key)
    {
        string signingInput = Header(type, key) + "." + Base64Url.EncodeToString(payload);
        return Encoding.ASCII.GetBytes(signingInput + "." + Sign(key, signingInput));
    }

    public static byte[] Config(EndpointConfig config, StubKey signer) =>
        Compact(Json(config, ContractsJsonContext.Default.EndpointConfig), ConfigVerifier.Type, signer);

    public static byte[] Manifest(UpdateManifest manifest, StubKey signer) =>
        Compact(Json(manifest, ContractsJsonContext.Default.UpdateManifest), UpdateManifestVerifier.Type, signer);

    public static byte[] Notice(AppNotice notice, StubKey signer) =>
        Compact(Json(notice, ContractsJsonContext.Default.AppNotice), AppNoticeVerifier.Type, signer);

    /// <summary>A recovery file: the root artifacts after the factory root, oldest first, and one config.</summary>
    public static byte[] RecoveryBundle(IEnumerable<byte[]> roots, byte[] config) =>
        Encoding.UTF8.GetBytes(new JsonObject
        {
            ["roots"] = new JsonArray([.. roots.Select(root => JsonNode.Parse(root))]),
            ["config"] = Encoding.ASCII.GetString(config),
        }.ToJsonString());

    /// <summary>The factory bootstrap document an app is built with: its identity, sources and factory root.</summary>
    public static byte[] FactoryBootstrap(string appId, ConfigChannel channel, ConfigProfile profile,
        IEnumerable<(Uri Url, NetworkScope Scope)> sources, RootPolicy root, int floorEpoch = 0, int floorVersion = 0) =>
        Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 1, ["appId"] = appId,
            ["channel"] = JsonSerializer.SerializeToNode(channel), ["profile"] = JsonSerializer.SerializeToNode(profile),
            ["floorEpoch"] = floorEpoch, ["floorVersion"] = floorVersion,
            ["sources"] = new JsonArray([.. sources.Select(source => new JsonObject
            {
                ["url"] = source.Url.OriginalString, ["networkScope"] = JsonSerializer.SerializeToNode(source.Scope),
            })]),
            ["root"] = JsonNode.Parse(Json(root, ContractsJsonContext.Default.RootPolicy)),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    public static byte[] Json<T>(T value, JsonTypeInfo<T> typeInfo) => JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);

    private static string Header(string type, StubKey key) =>
        Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            new JsonObject { ["alg"] = "ES256", ["typ"] = type, ["kid"] = key.Kid }.ToJsonString()));

    private static string Sign(StubKey key, string signingInput) =>
        Base64Url.EncodeToString(key.Key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}
