/*
 * Loads products from the database service when the page appears, binds them to the collection
 * view and shows an empty-state label when there are none. Each row's button opens a VAT action
 * sheet whose answer changes only that button's text and color.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Models.Database;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
    public ProductsPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Before a handler is attached this resolves to null, so the page falls back to an empty
        // list and shows the empty label.
        var dbService = Handler?.MauiContext?.Services.GetService<DatabaseService>();
        var products = dbService is null
            ? new List<Product>()
            : await dbService.GetProductsAsync();

        ProductsCollectionView.ItemsSource = products;

        var hasProducts = products.Count > 0;
        ProductsCollectionView.IsVisible = hasProducts;
        NoProductsLabel.IsVisible = !hasProducts;
    }

    private async void OnApplyTaxVatClicked(object? sender, System.EventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // The cast throws if a row's binding context is not a Product.
        var product = (Product)button.BindingContext;
        var decision = await DisplayActionSheet(
            $"Производ: {product.Name}",
            "Откажи",
            null,
            "Примени 18% ДДВ",
            "Не применувај (0% ДДВ)");

        // Cancel or a dismissed sheet matches neither option, leaving the button unchanged.
        if (decision == "Примени 18% ДДВ")
        {
            button.Text = "✔ ДДВ 18%";
            button.BackgroundColor = Color.FromArgb("#4CAF50");
        }
        else if (decision == "Не применувај (0% ДДВ)")
        {
            button.Text = "○ ДДВ 0%";
            button.BackgroundColor = Color.FromArgb("#757575");
        }
    }
}
