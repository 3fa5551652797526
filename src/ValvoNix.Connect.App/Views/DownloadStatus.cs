namespace ValvoNix.Connect.App.Views;

public enum DownloadRefusal
{
    OffOrigin = 0,
    ContentType = 1,
    Request = 2,
}

/// <summary>How a browser download ended.</summary>
public enum DownloadStatus
{
    /// <summary>
    /// Numbered by position, so reordering changes values; Saved is the zero default.
    /// </summary>
    Saved,
    Refused,
    TooLarge,
    Failed,
}
