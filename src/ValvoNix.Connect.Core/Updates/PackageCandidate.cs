/*
 * Update records: a package's expected size and SHA-256, a URL paired with them, and a
 * newer-version result whose None is the default value.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Updates;

namespace ValvoNix.Connect.Core.Updates;

public sealed record ExpectedPackage(long Bytes, string Sha256);

public sealed record PackageCandidate(Uri Url, ExpectedPackage Expected);

public readonly record struct NewerVersion(NewerVersionKind Kind, AppVersion? Version)
{
    public static NewerVersion None => default;
}
