namespace ValvoNix.Connect.App.Services;

/// <summary>
/// How a delivery finished.
/// </summary>
public enum SupportSubmissionStatus
{
    /// <summary>
    /// Zero is the default, so an unset status reads as NotConfigured.
    /// </summary>
    NotConfigured = 0,
    Accepted = 1,
    Conflict = 2,
    Rejected = 3,
    RateLimited = 4,
    Unconfirmed = 5,
    LocalStorageUnavailable = 6,
}
