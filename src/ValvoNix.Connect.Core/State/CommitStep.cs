namespace ValvoNix.Connect.Core.State;

/// <summary>
/// Values rise in declaration order, so inserting a step renumbers later steps.
/// </summary>
internal enum CommitStep {
    CurrentValidated,
    TempWritten,
    TempFlushed,
    Replaced,
    PreviousWritten
}
