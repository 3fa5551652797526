namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Accept is 0, so an unassigned verdict reads as Accept.
/// </summary>
public enum DownloadResponseVerdict {
    Accept,
    Failed,
    RefusedContentType,
    TooLarge
}
