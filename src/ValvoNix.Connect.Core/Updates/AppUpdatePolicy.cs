namespace ValvoNix.Connect.Core.Updates;

/// <summary>
/// None is 0 here and in NewerVersionKind, so defaults read as None.
/// </summary>
public enum AppUpdateKind {
    None,
    Recommended,
    Required
}

public enum AppUpdateResult {
    Started,
    PermissionNeeded,
    NoNewerPackage,
    Failed
}

public enum NewerVersionKind {
    None,
    Available,
    Recommended
}
