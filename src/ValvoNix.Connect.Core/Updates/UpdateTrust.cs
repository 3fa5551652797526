using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Updates;

/// <summary>Trust inputs for verifying update manifests.</summary>
public sealed record UpdateTrust(RootChain Chain, ConfigVerificationContext Context, EndpointConfig? ActiveConfig);
