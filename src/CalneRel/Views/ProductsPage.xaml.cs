using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Services.Notifications;
using CalneRel.ViewModels;


namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
    private NotificationBadgeService? _badges;

    // Subscribe the shared bell to badge changes and seed it once with the
    // value already held. Resolved from the MAUI service provider.
    private void HookBadge()
    {
        // Resolved lazily on first appearance and cached, so later appearances reuse the same
        // service instance; if no provider or service is available the page simply runs without a
        // bell.
        _badges ??= (Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services
            .GetService<NotificationBadgeService>());
        if (_badges is null) return;
        // Paired with the removal in UnhookBadge on every disappearance, so repeated
        // appear/disappear cycles keep one subscription.
        _badges.Changed += OnBadgeChanged;
        // Changed only reports later updates, so the bell is set here from the current value.
        Bell.Apply(_badges.Current);
    }

    private void UnhookBadge()
    {
        if (_badges is not null) _badges.Changed -= OnBadgeChanged;
    }

    private void OnBadgeChanged(object? sender, BadgeState state) => Bell.Apply(state);

    public ProductsPage(ProductViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Platform-aware layout: on phones each product is a card, on other
        // idioms a compact row. DataTemplates are assigned in code because
        // CollectionView.ItemTemplate doesn't accept a dynamic resource.
        Resources["ProductCardPhone"] = new DataTemplate(LoadProductTemplate);
        Resources["ProductRowDesktop"] = new DataTemplate(() => new ProductRowTemplate { root = this }.LoadDataTemplate());
        string templateKey = DeviceInfo.Idiom == DeviceIdiom.Phone
            ? "ProductCardPhone"
            : "ProductRowDesktop";
        // If the key is missing or not a DataTemplate, the XAML template stays in place.
        if (Resources.TryGetValue(templateKey, out var dt) && dt is DataTemplate template)
            ProductsList.ItemTemplate = template;
    }

    /// <summary>
    /// async void because the override returns void; an exception from OnAppearingAsync is not
    /// observed by any caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        HookBadge();
        if (BindingContext is ProductViewModel vm)
            await vm.OnAppearingAsync();
    }

    protected override void OnDisappearing()
    {
        (BindingContext as ProductViewModel)?.OnDisappearing();
        base.OnDisappearing();
        UnhookBadge();
    }
}
