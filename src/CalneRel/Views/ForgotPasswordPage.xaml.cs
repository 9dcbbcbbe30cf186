/*
 * Code-behind for a password-reset page: it binds its view model, goes to the login route when the
 * view model raises Completed or the back handler fires, resets the view model whenever the page
 * disappears, and toggles masking of the new-password entry.
 */
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ForgotPasswordPage : ContentPage
{
    private readonly ForgotPasswordViewModel _vm;

    public ForgotPasswordPage(ForgotPasswordViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        BindingContext = _vm;
        _vm.Completed += OnCompleted;
    }

    private async void OnCompleted(object? sender, EventArgs e)
    {
        await GoToLoginAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // This also runs when GoToLoginAsync leaves the page, so the view model is reset before
        // the page is shown again.
        _vm.Reset();
    }

    private void OnTogglePassword(object? sender, EventArgs e)
    {
        NewPasswordEntry.IsPassword = !NewPasswordEntry.IsPassword;
        TogglePwButton.Text = NewPasswordEntry.IsPassword ? "\uE8F4" : "\uE8F5";
    }

    private async void OnBackToLogin(object? sender, EventArgs e)
    {
        await GoToLoginAsync();
    }

    private async Task GoToLoginAsync()
    {
        try
        {
            // The absolute route replaces the navigation stack, and any navigation exception is
            // swallowed, so the page stays put.
            await Shell.Current.GoToAsync("//LoginPage");
        }
        catch (Exception)
        {
        }
    }
}
