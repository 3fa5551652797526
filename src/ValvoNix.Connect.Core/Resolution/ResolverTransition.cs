using System.Collections.Immutable;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Complete resolver reducer result: resulting decision, ordered side effects, and an explicit
/// rejection marker for non-mutating transitions.
/// </summary>
public sealed record ResolverTransition(
    ResolverDecision Decision,
    ImmutableArray<ResolverEffect> Effects,
    TransitionRejection? Rejection)
{
    /// <summary>Gets whether the transition carries no rejection.</summary>
    public bool IsAccepted => Rejection is null;
}
