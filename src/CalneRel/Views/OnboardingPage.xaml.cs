/*
 * Runs the onboarding screen by binding it to its view model, reloading that view model whenever
 * the page appears, and reacting to the view model's three outcome events. Completion and skip
 * both go to the dashboard, completion after a short pause, while failure shows a dialog.
 */
using CalneRel.Resources.Strings;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class OnboardingPage : ContentPage
{
    private readonly OnboardingViewModel _vm;

    public OnboardingPage(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        BindingContext = _vm;

        _vm.Completed   += OnCompleted;
        _vm.Skipped     += OnSkipped;
        _vm.Failed      += OnFailed;
    }

    // OnAppearing fires every time the page becomes the current page
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }

    // Brief pause to let the user read the success state before navigating away
    private async void OnCompleted(object? sender, string businessName)
    {
        await Task.Delay(1200);
        await GoToDashboardAsync();
    }

    private async void OnSkipped(object? sender, EventArgs e)
    {
        await GoToDashboardAsync();
    }

    private async void OnFailed(object? sender, string message)
    {
        // After the dialog, the user stays on this page, since nothing navigates on failure.
        await PageDialogExtensions.NotifyAsync(
            this,
            AppResources.OnboardFailedTitle,
            message,
            AppResources.OkBtn);
    }

    private async Task GoToDashboardAsync()
    {
        // The leading "//" makes this an absolute Shell route that replaces the navigation stack.
        // A navigation error is only written to debug output, leaving the user here.
        try { await Shell.Current.GoToAsync("//DashboardPage"); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[OnboardingPage] GoToDashboardAsync: {ex.Message}"); }
    }
}
