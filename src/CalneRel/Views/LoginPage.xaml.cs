using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _vm;

    public LoginPage(LoginViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        BindingContext = _vm;
        // The view model raises LoggedIn with the route to open next. The page subscribes once,
        // here, for its whole lifetime.
        _vm.LoggedIn += OnLoggedIn;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This is async void, so an exception leaving it would be unobserved on the UI thread.
        // Load failures are dropped instead.
        try { await _vm.LoadAsync(); }
        catch (Exception) { }
    }

    private async void OnLoggedIn(object? sender, string route)
    {
        try
        {
            await Shell.Current.GoToAsync(route);
        }
        catch (Exception)
        {
        }
    }

    private void OnTogglePassword(object? sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        TogglePwButton.Text = PasswordEntry.IsPassword ? "\uE8F4" : "\uE8F5";
    }

    private async void OnForgotPasswordClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//ForgotPasswordPage");
        }
        catch (Exception)
        {
        }
    }
}
