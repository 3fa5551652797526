namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// CloseMenu is 0, so default(BackAction) is CloseMenu, not System.
/// </summary>
public enum BackAction {
    CloseMenu,
    DismissUpdateCard,
    WaitForDownload,
    DismissNotice,
    WebHistoryBack,
    System
}
