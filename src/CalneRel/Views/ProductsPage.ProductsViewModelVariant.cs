/*
 * Handles the page's delete menu item and its pull-to-refresh by passing work to the
 * ProductsViewModel in BindingContext, confirming deletes first and reloading products on refresh.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
	// Menú contextual para Eliminar
	private async void OnDeleteClicked(object sender, EventArgs e)
	{
		// The product comes from the menu item's CommandParameter, so any other sender or
		// parameter type does nothing.
		if ((sender as MenuFlyoutItem)?.CommandParameter is Product product)
		{
			bool confirm = await DisplayAlert("Eliminar", $"¿Seguro que deseas eliminar '{product.Name}'?", "Sí", "No");
			if (confirm)
			{
				// Eliminar solo en la colección local del ViewModel
				if (BindingContext is ViewModels.ProductsViewModel viewModel)
					viewModel.RemoveProduct(product);
			}
		}
	}

	// Evento personalizado para el Pull-to-Refresh
	private async void OnRefreshViewRefreshing(object sender, EventArgs e)
	{
		if (BindingContext is ViewModels.ProductsViewModel viewModel)
		{
			await viewModel.LoadProductsAsync();
			// Cleared only after the load finishes, so the refresh spinner stays visible
			// throughout.
			RefreshView.IsRefreshing = false;
		}
	}

	private readonly ObservableCollection<Product> allProducts = new();
	private readonly ObservableCollection<Product> filteredProducts = new();

	private sealed partial class ProductsPageHelper
	{
		public ProductsPageHelper()
		{
		}
	}
}
