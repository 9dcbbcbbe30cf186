/*
 * Shows reports bound to an injected view model and keeps the Bell control matching the
 * notification badge state only while the page is visible.
 */
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ReportsPage : ContentPage
{
    private CalneRel.Services.Notifications.NotificationBadgeService? _badges;

    private void HookBadge()
    {
        // Looked up once from the app's services; if none is found, the bell is left as it is.
        _badges ??= Application.Current?.Handler?.MauiContext?.Services.GetService<CalneRel.Services.Notifications.NotificationBadgeService>();
        if (_badges == null) return;
        _badges.Changed += OnBadgeChanged;
        // Applies the current state at once, since changes made while unhooked were missed.
        Bell.Apply(_badges.Current);
    }

    private void UnhookBadge()
    {
        if (_badges != null) _badges.Changed -= OnBadgeChanged;
    }

    private void OnBadgeChanged(object? sender, CalneRel.Services.Notifications.BadgeState state) => Bell.Apply(state);

    protected override void OnAppearing()
    {
        base.OnAppearing();
        HookBadge();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        UnhookBadge();
    }

    public ReportsPage(ReportsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
