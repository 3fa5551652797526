using System.Text;
using ValvoNix.Connect.App.Resources.Strings;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.App.Views;

// About/info and update entry.
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AboutPage : ContentPage
{
    /// <summary>
    /// The resource is parsed once per process. The format may only use index {0}, because exactly
    /// one argument is supplied.
    /// </summary>
    private static readonly CompositeFormat AvailableFormat =
        CompositeFormat.Parse(ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutUpdateAvailable);

    /// <summary>
    /// Continuations run asynchronously, so a click handler's TrySetResult does not run ShowAsync's
    /// PopModalAsync inline.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // `latest` is null while an update is already running; otherwise the page shows "checking"
    // immediately and fills the status in later.
    internal static async Task<bool> ShowAsync(INavigation navigation, string details,
        Task<NewerVersion>? latest, bool canUpdate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null latest means an update is in progress. The page then shows the running status and
        // never starts a check.
        var page = new AboutPage(details, latest is null);
        await navigation.PushModalAsync(page);
        if (latest is not null)
        {
            _ = page.ShowLatestAsync(latest, canUpdate); // never throws
        }
        try
        {
            // On cancellation, WaitAsync throws to the caller, and the finally block leaves the
            // page in place.
            return await page._completion.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // A cancellation-initiated disappearance is an expiry, not an explicit close.
            if (!cancellationToken.IsCancellationRequested && navigation.ModalStack.Count > 0)
            {
                // The page is popped only when it is still on top, so a modal pushed above it is
                // never removed by mistake.
                var top = navigation.ModalStack[^1];
                if (ReferenceEquals(top, page))
                {
                    await navigation.PopModalAsync();
                }
            }
        }
    }

    private AboutPage(string details, bool updating)
    {
        InitializeComponent();
        Title = ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutAndUpdate;
        TitleLabel.Text = ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutAndUpdate;
        DetailsLabel.Text = details;
        StatusLabel.Text = updating
            ? ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutUpdateRunning
            : ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutChecking;
        UpdateButton.Text = ValvoNix.Connect.App.Resources.Strings.AppStrings.UpdateNow;
        CloseButton.Text = ValvoNix.Connect.App.Resources.Strings.AppStrings.Ok;
    }

    // Everything under the catch-all: a failing check must not surface as an unobserved faulted task.
    private async Task ShowLatestAsync(Task<NewerVersion> latest, bool canUpdate)
    {
        NewerVersion result;
        try
        {
            result = await latest;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = NewerVersion.None;
        }
        catch (OperationCanceledException)
        {
            return; // cancelled without user interaction; the page expires through ShowAsync
        }
        if (_completion.Task.IsCompleted)
        {
            return; // the user already closed or chose while the check ran
        }
        StatusLabel.Text = result.Kind switch
        {
            NewerVersionKind.Available => string.Format(
                System.Globalization.CultureInfo.InvariantCulture, AvailableFormat, result.Version.ToString()),
            NewerVersionKind.Recommended => ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutUpdateRecommended,
            _ => ValvoNix.Connect.App.Resources.Strings.AppStrings.AboutNoNewer,
        };
        // The button is offered only when updating is allowed and a newer version was found.
        UpdateButton.IsVisible = canUpdate && result.Kind != NewerVersionKind.None;
    }

    // Completing the completion ends ShowAsync's await, which pops the modal.
    private void OnUpdateClicked(object? sender, EventArgs e) => _completion.TrySetResult(true);

    private void OnCloseClicked(object? sender, EventArgs e) => _completion.TrySetResult(false);

    protected override void OnDisappearing()
    {
        _completion.TrySetResult(false); // a back-out (hardware back button) counts as "later"
        base.OnDisappearing();
    }
}
