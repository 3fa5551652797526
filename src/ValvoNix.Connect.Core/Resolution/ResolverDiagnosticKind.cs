namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// IoFailure is 0, so default(ResolverDiagnosticKind) reads as IoFailure.
/// </summary>
public enum ResolverDiagnosticKind {
    IoFailure,
    TransportFailure,
    Rejected,
    NotCommitted
}
