/*
 * Shows transactions from the injected view model, with a phone card template or a desktop row
 * template chosen at construction. Each time the page appears, it subscribes the bell control to
 * the shared badge service and then triggers a refresh. Each time it disappears, it releases the
 * bound rows and removes the badge handler. Hooking and unhooking are paired, so the service holds
 * at most one handler from this page.
 */
using CalneRel.Controls;
using CalneRel.Services.Notifications;
using CalneRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalneRel.Views;

public partial class TransactionsPage : ContentPage
{
    private NotificationBadgeService? _badges;

    /// <summary>
    /// Subscribes the notification bell to the app-wide badge service.
    /// </summary>
    private void HookBadge()
    {
        // The service is resolved once from the app's container and cached. If it cannot be found,
        // the bell is left unchanged.
        _badges ??= Application.Current?.Handler?.MauiContext?.Services
            .GetService<NotificationBadgeService>();
        if (_badges == null) return;
        _badges.Changed += OnBadgeChanged;
        // Applying the current state right after subscribing shows any badge changes made while
        // the page was hidden.
        Bell.Apply(_badges.Current);
    }

    private void UnhookBadge()
    {
        if (_badges != null) _badges.Changed -= OnBadgeChanged;
    }

    private void OnBadgeChanged(object? sender, BadgeState state) => Bell.Apply(state);

    public TransactionsPage(TransactionsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Load the platform-appropriate row template
        string templateKey = DeviceInfo.Idiom == DeviceIdiom.Phone ? "TxnCardPhone" : "TxnRowDesktop";

        // If the key is missing or is not a DataTemplate, the list keeps whatever ItemTemplate it
        // already has.
        if (Resources.TryGetValue(templateKey, out var template) && template is DataTemplate dataTemplate)
            TransactionsList.ItemTemplate = dataTemplate;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        HookBadge();
        // Yielding lets OnAppearing return before the refresh runs in a later continuation.
        await Task.Yield();
        (BindingContext as TransactionsViewModel)?.RefreshCommand.Execute(null);
    }

    protected override void OnDisappearing()
    {
        // Drop the bound rows when leaving the page.
        (BindingContext as TransactionsViewModel)?.ReleaseRows();
        base.OnDisappearing();
        // This removes the handler that HookBadge added, so repeated appearances do not stack
        // subscriptions.
        UnhookBadge();
    }
}
