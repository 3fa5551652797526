using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.State;

/// <summary>
/// Imported is 0, so an unset RecoveryImportStatus reads as Imported.
/// </summary>
public enum RecoveryImportStatus {
    Imported,
    AlreadyCurrent,
    Rejected,
    NotStored
}
