using ValvoNix.Connect.App.Resources.Strings;

namespace ValvoNix.Connect.App.Views;

/// <summary>
/// A modal prompt offering the user a fixed set of support channels, optionally
/// previewing the message to be sent.
/// Created via <see cref="AskAsync"/>; resolves with the chosen option's label,
/// or null when dismissed.
/// </summary>
public partial class SupportChoicePage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so a click's TrySetResult does not run the awaiting code,
    /// including PopModalAsync, inside the button's event handler.
    /// </summary>
    readonly TaskCompletionSource<string?> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    SupportChoicePage(
        string title,
        string? preview,
        string? message,
        string? optionsHeading,
        IReadOnlyList<string> options,
        string dismissText)
    {
        InitializeComponent();

        Title = title;
        TitleLabel.Text = title;

        if (preview is not null)
        {
            PreviewHeading.Text = AppStrings.ReportPreviewLabel;
            PreviewText.Text = preview;
            SemanticProperties.SetDescription(PreviewText, AppStrings.ReportPreviewLabel);
            PreviewSection.IsVisible = true;
        }

        if (message is not null)
        {
            MessageLabel.Text = message;
            MessageLabel.IsVisible = true;
        }

        if (optionsHeading is not null)
        {
            OptionsHeading.Text = optionsHeading;
            OptionsHeading.IsVisible = true;
        }

        var secondaryStyle = (Style)Application.Current!.Resources["SecondaryButton"];

        for (var index = 0; index < options.Count; index++)
        {
            var option = options[index];
            var button = new Button { Text = option, AutomationId = $"SupportChoice{index}" };

            // The first option keeps the default button style as the primary choice; every later
            // option uses the secondary style.
            if (index > 0)
            {
                button.Style = secondaryStyle;
            }

            // TrySetResult lets only the first of the option clicks, dismissal or disappearance
            // decide the result; later calls are ignored.
            button.Clicked += (_, _) => _completion.TrySetResult(option);
            OptionsStack.Add(button);
        }

        DismissButton.Text = dismissText;
    }

    /// <summary>
    /// Shows the support-channel choice prompt and waits until the user picks an option,
    /// dismisses it, or cancels via <paramref name="cancellationToken"/> (returns null).
    /// </summary>
    internal static async Task<string?> AskAsync(
        INavigation navigation,
        string title,
        string? preview,
        string? message,
        string? optionsHeading,
        IReadOnlyList<string> options,
        string dismissText,
        CancellationToken cancellationToken)
    {
        // Checking before the push means no page is shown when the token is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        var page = new SupportChoicePage(title, preview, message, optionsHeading, options, dismissText);
        await navigation.PushModalAsync(page);

        try
        {
            return await page._completion.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // Only pop when still on top, so a deep modal stack isn't disturbed.
            if (!cancellationToken.IsCancellationRequested
                && navigation.ModalStack.Count > 0
                && ReferenceEquals(navigation.ModalStack[^1], page))
            {
                await navigation.PopModalAsync();
            }
        }
    }

    void OnDismissClicked(object? sender, EventArgs e) => _completion.TrySetResult(null);

    /// <summary>
    /// This also runs after a chosen option's pop, where the result is already set and this call
    /// has no effect.
    /// </summary>
    protected override void OnDisappearing()
    {
        // Covers hardware-back presses and any other way the modal is removed without
        // a button action, so the awaiting workflow step always resolves.
        _completion.TrySetResult(null);
        base.OnDisappearing();
    }
}
