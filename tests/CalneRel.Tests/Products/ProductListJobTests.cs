using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Catalog;
using CalneRel.Services.Connector;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Products;

/// <summary>
/// The products page in the shell: a product added through its add command and the modal form is
/// listed, stored net of VAT, and found again by search.
/// </summary>
[Collection("Headless")]
public sealed class ProductListJobTests : IDisposable
{
    private readonly HeadlessAppFixture _app;
    private readonly TestProfile _profile = new();

    public ProductListJobTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task AddedProduct_IsListed_AndFoundBySearch()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        await db.CreateProductAsync(new Product { ProductCode = "UJ01", Name = "Ujë Rugove", Price = 0.5m, TaxRate = 0.18m, TaxRateCode = "E", Category = "Pije", CreatedDate = DateTime.Now });
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductViewModel(db, alerts, SignedInUser.As("Admin"), import);

        var page = await _app.OnMainThread(async () =>
        {
            var p = new ProductsPage(vm);
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = p } } };
            await vm.OnAppearingAsync();
            return p;
        });
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.FilteredProducts.Count == 1 ? "" : null)),
            "The list never loaded: " + string.Join("; ", alerts.Errors));

        await _app.OnMainThread(() => { vm.AddProductCommand.Execute(null); return Task.FromResult(0); });
        var modal = await Eventually.WaitAsync(() => _app.OnMainThread(() =>
            Task.FromResult(Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().FirstOrDefault())), "The add form never opened.");
        await _app.OnMainThread(() =>
        {
            var form = (AddProductModalViewModel)modal.BindingContext;
            form.ProductCode = "kf01";
            form.Name = "Kafe Espresso";
            form.Price = "1.50";
            form.TaxCode = "E";
            form.Category = "Pije";
            modal.FindByName<Button>("SaveButton").SendClicked();
            return Task.FromResult(0);
        });

        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
            vm.FilteredProducts.Count == 2 && !Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().Any() ? "" : null)),
            "The saved product never reached the list: " + string.Join("; ", alerts.Errors) + string.Join("; ", alerts.Successes));
        Assert.Contains(AppResources.ProductCreatedMsg, alerts.Successes);
        var stored = await db.GetProductByCodeAsync("KF01");
        Assert.NotNull(stored);
        Assert.Equal(1.50m, decimal.Round(stored!.PriceWithVat, 2));
        Assert.Equal(0.18m, stored.TaxRate);

        await _app.OnMainThread(() => { vm.SearchText = "espresso"; return Task.FromResult(0); });
        var found = await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
            vm.FilteredProducts.Count == 1 ? vm.FilteredProducts[0] : null)), "Search never narrowed the list.");
        Assert.Equal("KF01", found.ProductCode);

        // The list's row template (built in code) renders the product.
        var row = await _app.OnMainThread(() =>
        {
            var view = (View)page.FindByName<CollectionView>("ProductsList").ItemTemplate.CreateContent();
            view.BindingContext = found;
            return Task.FromResult(view);
        });
        Assert.Contains(row.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "Kafe Espresso");
        Assert.Empty(alerts.Errors);
    }
}
