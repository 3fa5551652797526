/*
 * Settings for hosting the resolver: a required verification context and factory source URIs, plus
 * optional mode, route flag, fetch budget, last root check time, diagnostic sink and network check
 * callback.
 */
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record ResolverHostOptions
{
    public required ConfigVerificationContext Context { get; init; }
    public required IReadOnlyList<Uri> FactorySources { get; init; }
    public ServiceMode RequiredMode { get; init; } = ServiceMode.Normal;
    public bool HasManagedRoute { get; init; }
    public TimeSpan InitialFetchBudget { get; init; } = TimeSpan.FromSeconds(8);
    public DateTimeOffset? LastRootCheck { get; init; }
    public Action<ResolverDiagnostic>? DiagnosticSink { get; init; }
    public Func<bool>? SystemHasNetwork { get; init; }
}
