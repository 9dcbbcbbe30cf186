using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Views;

/// <summary>
/// The add/edit product form. Raises <see cref="ProductSaved"/> once the product is written; the
/// opener pops the page.
/// </summary>
public partial class AddProductModal : ContentPage
{
    private readonly AddProductModalViewModel _viewModel;

    public AddProductModal(IDatabaseService databaseService, IAlertService alertService)
    {
        InitializeComponent();
        BindingContext = _viewModel = new AddProductModalViewModel(databaseService, alertService);
    }

    public event EventHandler<Product>? ProductSaved;

    public Task InitializeAsync(Product? product = null) => _viewModel.InitializeAsync(product);

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        SaveButton.IsEnabled = false;
        try
        {
            if (await _viewModel.SaveAsync() is { } saved)
                ProductSaved?.Invoke(this, saved);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await Navigation.PopAsync();
}
