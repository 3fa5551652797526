namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// NotAllowed is 0, so default(TransitionRejection) reads as NotAllowed.
/// </summary>
public enum TransitionRejection {
    NotAllowed,
    Stale,
    WrongDestination
}
