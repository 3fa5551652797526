/*
 * Shows a modal form prefilled from a support report snapshot and hands back the edited report and
 * the chosen send action, or null. CollectAsync pushes the page and awaits a completion source.
 * The form's buttons, or the page disappearing, complete it, and the first completion wins. The
 * page is popped afterwards only if it is still on top of the modal stack.
 */
using ValvoNix.Connect.App.Resources.Strings;
using ValvoNix.Connect.Contracts.Support;
using ValvoNix.Connect.Core.Support;
using Microsoft.Maui.Graphics;

namespace ValvoNix.Connect.App.Views;

public partial class SupportReportPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so the awaiting CollectAsync does not resume inline inside
    /// a button handler or OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<Result?> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The order must match the picker labels set in the constructor, because picker indexes are
    /// mapped through this array in both directions.
    /// </summary>
    private static readonly SupportReportCategory[] Categories =
    [
        SupportReportCategory.Connection,
        SupportReportCategory.SignIn,
        SupportReportCategory.PageDisplay,
        SupportReportCategory.Navigation,
        SupportReportCategory.Update,
        SupportReportCategory.Other
    ];

    private readonly SupportReportRequest _snapshot;
    private readonly bool _requireReplyEmail;

    private SupportReportPage(SupportReportRequest snapshot, bool requireReplyEmail)
    {
        _snapshot = snapshot;
        _requireReplyEmail = requireReplyEmail;
        InitializeComponent();

        DiagnosticsEditor.Text = snapshot.Diagnostics;
        // Puts the caret at the start, so the editor shows the beginning of the diagnostics text.
        DiagnosticsEditor.CursorPosition = 0;
        CategoryPicker.ItemsSource = new[]
        {
            AppStrings.ReportCategoryConnection,
            AppStrings.ReportCategorySignIn,
            AppStrings.ReportCategoryPage,
            AppStrings.ReportCategoryNavigation,
            AppStrings.ReportCategoryUpdate,
            AppStrings.ReportCategoryOther
        };
        TitleEntry.Text = snapshot.Title;
        DescriptionEditor.Text = snapshot.Description;
        StepsEditor.Text = snapshot.StepsToReproduce;
        ExpectedEditor.Text = snapshot.ExpectedBehavior;
        ReplyEntry.Text = snapshot.ReplyEmail;
        if (requireReplyEmail)
        {
            ReplyLabel.Text = AppStrings.ReportReplyRequired;
            SemanticProperties.SetDescription(ReplyEntry, AppStrings.ReportReplyRequired);
        }
        // A category missing from the array gives -1, which leaves the picker empty;
        // CompleteReport then maps -1 to Other.
        CategoryPicker.SelectedIndex = Array.IndexOf(Categories, snapshot.Category);
    }

    internal static async Task<Result?> CollectAsync(
        INavigation navigation,
        SupportReportRequest snapshot,
        CancellationToken cancellationToken,
        bool requireReplyEmail = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var page = new SupportReportPage(snapshot, requireReplyEmail);
        await navigation.PushModalAsync(page);
        // Caller cancellation throws from WaitAsync here, even though the page's own completion
        // source is never set.
        try { return await page._completion.Task.WaitAsync(cancellationToken); }
        finally
        {
            // After cancellation, or when another modal is on top, nothing is popped, so an
            // unrelated page is never removed.
            if (!cancellationToken.IsCancellationRequested &&
                navigation.ModalStack.Count > 0 &&
                ReferenceEquals(navigation.ModalStack[^1], page))
            {
                await navigation.PopModalAsync();
            }
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e) => _completion.TrySetResult(null);
    private void OnPreviewClicked(object? sender, EventArgs e) => CompleteReport(openWhatsApp: false);
    private void OnWhatsAppClicked(object? sender, EventArgs e) => CompleteReport(openWhatsApp: true);

    private void CompleteReport(bool openWhatsApp)
    {
        // Starts from the snapshot, so fields not edited on the form, including Diagnostics (the
        // editor's text is not read back), keep their original values.
        var report = _snapshot with
        {
            Title = TitleEntry.Text?.Trim() ?? "",
            Description = DescriptionEditor.Text?.Trim() ?? "",
            StepsToReproduce = StepsEditor.Text?.Trim() ?? "",
            ExpectedBehavior = ExpectedEditor.Text?.Trim() ?? "",
            ReplyEmail = ReplyEntry.Text?.Trim() ?? "",
            Category = CategoryPicker.SelectedIndex >= 0
                ? Categories[CategoryPicker.SelectedIndex]
                : SupportReportCategory.Other
        };
        // When validation fails, the hint is shown and the page stays open with the completion
        // still pending, so the user can correct the form and try again.
        if (SupportReportValidation.Validate(report, _requireReplyEmail).Count > 0)
        {
            ValidationLabel.Text = AppStrings.ReportValidationHint;
            ValidationLabel.IsVisible = true;
            return;
        }
        _completion.TrySetResult(new Result(report, openWhatsApp));
    }

    internal sealed record Result(SupportReportRequest Report, bool OpenWhatsApp);
    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        // Closing the page in any other way resolves the result to null; after a button has
        // completed it, this call has no effect.
        _completion.TrySetResult(null);
        base.OnDisappearing();
    }
}
