/*
 * Presents a legal acceptance page whose continue button enables only when both checkboxes are
 * ticked and no save is running. Checkbox changes and label taps all lead to UpdateAcceptEnabled,
 * which combines the two ticks with the _busy flag. Accepting looks up the current user, records
 * acceptance through the policy service, then closes the modal page. A failed save does not stop
 * the page from closing.
 */
using CalneRel.Core.Legal;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Legal;

namespace CalneRel.Views;

/// <summary>
/// First-run legal acceptance. The continue button stays disabled until both the terms
/// and the privacy policy have been ticked.
/// </summary>
public partial class LegalAcceptancePage : ContentPage
{
    private readonly IAuthenticationService _auth;
    private readonly IPolicyAcceptanceService _policy;
    /// <summary>
    /// Set only through SetBusy, it blocks re-entry into OnAcceptClicked and keeps the button
    /// disabled while acceptance is being saved.
    /// </summary>
    private bool _busy;

    public LegalAcceptancePage(IAuthenticationService auth, IPolicyAcceptanceService policy)
    {
        InitializeComponent();
        _auth = auth;
        _policy = policy;
        VersionLabel.Text = string.Format(AppResources.LegalVersionFormat, "2026-07");
        UpdateAcceptEnabled();
    }

    private void OnCheckChanged(object? sender, CheckedChangedEventArgs e) => UpdateAcceptEnabled();

    /// <summary>
    /// Tapping the label text flips the checkbox just as tapping the box itself would.
    /// </summary>
    private void OnToggleTerms(object? sender, TappedEventArgs e) => TermsCheck.IsChecked = !TermsCheck.IsChecked;

    private void OnTogglePrivacy(object? sender, TappedEventArgs e) => PrivacyCheck.IsChecked = !PrivacyCheck.IsChecked;

    private void UpdateAcceptEnabled()
    {
        // Example: with both boxes ticked but _busy true, the button is disabled and drawn at 0.4
        // opacity.
        var ready = TermsCheck.IsChecked && PrivacyCheck.IsChecked && !_busy;
        AcceptButton.IsEnabled = ready;
        AcceptButton.Opacity = ready ? 1.0 : 0.4;
    }

    private async void OnViewTermsClicked(object? sender, TappedEventArgs e)
        => await this.NotifyAsync(AppResources.LegalTermsTitle, PolicyText.Terms(), AppResources.CloseBtn);

    private async void OnViewPrivacyClicked(object? sender, TappedEventArgs e)
        => await this.NotifyAsync(AppResources.LegalPrivacyTitle, PolicyText.Privacy(), AppResources.CloseBtn);

    private async void OnAcceptClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        if (!TermsCheck.IsChecked || !PrivacyCheck.IsChecked)
        {
            StatusLabel.Text = AppResources.LegalAcceptRequiredMsg;
            StatusLabel.IsVisible = true;
            return;
        }

        SetBusy(true);
        try
        {
            var user = await _auth.GetCurrentUserAsync();
            // With no signed-in user, acceptance is recorded with id 0 and an empty username
            // instead of failing.
            await _policy.AcceptAsync(user?.Id ?? 0, user?.Username ?? string.Empty);
        }
        catch (Exception)
        {
            // Best-effort persistence: a failure must not lock the user out of the app.
        }
        finally
        {
            // Clearing busy here re-enables the button even when the save threw.
            SetBusy(false);
        }

        try
        {
            // Any exception from closing is ignored, so the page just stays open.
            await Navigation.PopModalAsync();
        }
        catch (Exception)
        {
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyIndicator.IsVisible = busy;
        BusyIndicator.IsRunning = busy;
        UpdateAcceptEnabled();
    }
}
