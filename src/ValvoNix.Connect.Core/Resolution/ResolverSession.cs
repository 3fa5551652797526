/*
 * Holds the current resolver decision and applies each event under one lock, so computing a
 * transition and storing its decision are atomic with respect to other events and reads.
 */
namespace ValvoNix.Connect.Core.Resolution;

public sealed class ResolverSession
{
    private readonly Lock _gate = new();
    private ResolverDecision _current = ResolverDecision.Initial;

    public ResolverDecision Current
    {
        get
        {
            lock (_gate) return _current;
        }
    }

    public ResolverTransition Apply(ResolverEvent resolverEvent)
    {
        lock (_gate)
        {
            var transition = ResolverStateMachine.Transition(_current, resolverEvent);
            _current = transition.Decision;
            return transition;
        }
    }
}
