/*
 * Code-behind for a sign-up screen bound to its view model: it moves to the onboarding route when
 * the view model raises Completed and resets the view model whenever the page leaves view. Tap
 * handlers toggle password masking, flip the two consent flags and show the terms and privacy
 * texts in a dialog.
 */
using CalneRel.Core.Legal;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class SignUpPage : ContentPage
{
    private readonly SignUpViewModel _vm;

    public SignUpPage(SignUpViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        BindingContext = _vm;
        // Subscribed once in the constructor and never removed.
        _vm.Completed += OnCompleted;
    }

    private async void OnCompleted(object? sender, EventArgs e)
    {
        // The empty catch keeps a navigation failure from escaping this async void handler.
        try { await Shell.Current.GoToAsync("//OnboardingPage"); } catch { }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Resetting on every disappearance means a later visit starts from a cleared view model.
        _vm.Reset();
    }

    private void OnTogglePassword(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        // The button glyph is chosen from the new IsPassword value, so it always matches the
        // current masking state.
        TogglePwButton.Text = PasswordEntry.IsPassword ? "\uE8F4" : "\uE8F5";
    }

    /// <summary>
    /// Each tap inverts the current flag.
    /// </summary>
    private void OnToggleTerms(object sender, TappedEventArgs e) => _vm.TermsAccepted = !_vm.TermsAccepted;
    private void OnTogglePrivacy(object sender, TappedEventArgs e) => _vm.PrivacyAccepted = !_vm.PrivacyAccepted;

    private async void OnViewTermsClicked(object sender, TappedEventArgs e)
    {
        await this.NotifyAsync(CalneRel.Resources.Strings.AppResources.LegalTermsTitle, PolicyText.Terms(), CalneRel.Resources.Strings.AppResources.CloseBtn);
    }

    private async void OnViewPrivacyClicked(object sender, TappedEventArgs e)
    {
        await this.NotifyAsync(CalneRel.Resources.Strings.AppResources.LegalPrivacyTitle, PolicyText.Privacy(), CalneRel.Resources.Strings.AppResources.CloseBtn);
    }
}
