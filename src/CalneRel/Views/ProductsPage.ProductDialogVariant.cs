/*
 * Lists active products in a searchable list and opens a product dialog to edit one or add one.
 * Loading shows a loading subpage, binds the database products to the search bar with a filter,
 * and switches to the empty subpage if loading is still current when it ends. Saving an edit
 * refreshes the bound list, while saving a new product reloads everything.
 */
using CalneRel.Models.Database;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
    public ProductsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// An exception escaping an async void method cannot be caught by the caller, so it is
    /// swallowed here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            await LoadProducts();
        }
        catch (Exception)
        {
            // The empty page has already been shown by LoadProducts.
        }
    }

    private async Task LoadProducts()
    {
        if (Pages.CurrentPage != PageProductsLoading)
            await Pages.SetPage(PageProductsLoading);

        try
        {
            var products = await App.Database.GetProductsAsync();
            SearchBarControl.Bind(products, p => ApplyFilter(p, SearchBarControl.SearchText));
        }
        finally
        {
            // Runs after success or failure, but only replaces the loading subpage, so any other
            // subpage that is current by then stays.
            if (Pages.CurrentPage == PageProductsLoading)
                await Pages.SetPage(PageProductsEmpty);
        }
    }

    private void OnProductClicked(object? sender, EventArgs e)
    {
        if (sender is not Button button)
            return;

        if (button.BindingContext is not Product product)
            return;

        var dialog = new ProductDialog(product);

        dialog.OnSave += async () =>
        {
            await App.Database.UpdateProductAsync(dialog.Product);
            // Refreshes the existing binding instead of reloading from the database.
            SearchBarControl.Refresh();
        };

        dialog.Show();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        NavService.GoBack();
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        var newProduct = new Product
        {
            IsActive = true
        };

        var dialog = new ProductDialog(newProduct);
        // The new product is not stored yet, so the dialog offers no delete.
        dialog.CanDelete = false;

        dialog.OnSave += async () =>
        {
            await App.Database.AddProductAsync(dialog.Product);
            // The new row is not in the bound list, so products are fetched and bound again.
            await LoadProducts();
        };

        dialog.Show();
    }

    private bool ApplyFilter(Product p, string searchText)
    {
        // Inactive products stay hidden even when the search text is blank.
        if (!p.IsActive) return false;
        if (string.IsNullOrWhiteSpace(searchText)) return true;

        var term = searchText.Trim();
        // Trimmed and case-insensitive, so " ab" matches the name "Cable", and a null name or code
        // counts as empty.
        return (p.Name ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
            || (p.ProductCode ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
            || KeyboardHelper.MatchesDigits(term, p.ProductCode);
    }
}
