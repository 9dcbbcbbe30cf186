/*
 * Runs the products page inside a Shell in the headless app and works it the way a user would.
 * Commands and the Save button are driven on the main thread, and each step waits with Eventually
 * until the view model's list or the navigation stack reaches the expected state. The first test
 * builds the page and view model by hand, adds a product through the modal form, searches for it
 * and renders a row from the list's item template. The second builds AppShell over a service
 * collection and checks which tax, unit and category codes a new product gets and an edit keeps.
 * Both read the product back from the database to confirm what the form saved.
 */
using CalneRel.Core.Catalog;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Catalog;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Products;

/// <summary>
/// The products page in the shell: a product added through its add command and the modal form is
/// listed, stored net of VAT, and found again by search; in the program's own shell the form keeps
/// its codes and an edit its category.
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
        // Seeded so the list has one row once it loads. The wait below uses that count to know
        // loading finished before the add starts.
        await db.CreateProductAsync(new Product { ProductCode = "UJ01", Name = "Ujë Rugove", Price = 0.5m, TaxRate = 0.18m, TaxRateCode = "E", Category = "Pije", CreatedDate = DateTime.Now });
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductViewModel(db, alerts, SignedInUser.As("Admin"), import);

        // The page is created and attached to the window on the main thread. OnAppearingAsync is
        // called by hand to start the load.
        var page = await _app.OnMainThread(async () =>
        {
            var p = new ProductsPage(vm);
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = p } } };
            await vm.OnAppearingAsync();
            return p;
        });
        // Eventually treats null as "not yet", so the probe returns an empty string as its found
        // value.
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.FilteredProducts.Count == 1 ? "" : null)),
            "The list never loaded: " + string.Join("; ", alerts.Errors));

        await _app.OnMainThread(() => { vm.AddProductCommand.Execute(null); return Task.FromResult(0); });
        // The add command puts AddProductModal on the shell's navigation stack, and this wait
        // returns the modal once it is there.
        var modal = await Eventually.WaitAsync(() => _app.OnMainThread(() =>
            Task.FromResult(Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().FirstOrDefault())), "The add form never opened.");
        await _app.OnMainThread(() =>
        {
            var form = (AddProductModalViewModel)modal.BindingContext;
            // Entered in lower case, while the database lookup below uses KF01. The price is text,
            // as an entry field would give it.
            form.ProductCode = "kf01";
            form.Name = "Kafe Espresso";
            form.Price = "1.50";
            form.TaxCode = "E";
            form.Category = "Pije";
            // SendClicked raises the button's click as a tap would, so the save runs through the
            // form's own handler.
            modal.FindByName<Button>("SaveButton").SendClicked();
            return Task.FromResult(0);
        });

        // Done when the list holds both products and the modal is gone from the stack. Errors and
        // successes are put into the timeout message.
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
            vm.FilteredProducts.Count == 2 && !Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().Any() ? "" : null)),
            "The saved product never reached the list: " + string.Join("; ", alerts.Errors) + string.Join("; ", alerts.Successes));
        Assert.Contains(AppResources.ProductCreatedMsg, alerts.Successes);
        var stored = await db.GetProductByCodeAsync("KF01");
        Assert.NotNull(stored);
        // The form price 1.50 includes VAT. The stored product must carry rate 0.18 and give back
        // 1.50 once its price with VAT is rounded to cents.
        Assert.Equal(1.50m, decimal.Round(stored!.PriceWithVat, 2));
        Assert.Equal(0.18m, stored.TaxRate);

        // Lower-case search text must still match "Kafe Espresso", narrowing two rows to one.
        await _app.OnMainThread(() => { vm.SearchText = "espresso"; return Task.FromResult(0); });
        var found = await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
            vm.FilteredProducts.Count == 1 ? vm.FilteredProducts[0] : null)), "Search never narrowed the list.");
        Assert.Equal("KF01", found.ProductCode);

        // The list's row template (built in code) renders the product.
        var row = await _app.OnMainThread(() =>
        {
            // CreateContent builds a new row from the template, detached from the live list, so
            // its binding context is set to the found product by hand.
            var view = (View)page.FindByName<CollectionView>("ProductsList").ItemTemplate.CreateContent();
            view.BindingContext = found;
            return Task.FromResult(view);
        });
        Assert.Contains(row.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "Kafe Espresso");
        Assert.Empty(alerts.Errors);
    }

    [Fact]
    public async Task ProductForm_AsTheShellShowsIt_KeepsTheDefaultCodes_AndAnEditKeepsTheProductsOwn()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var alerts = new RecordingAlerts();
        var auth = SignedInUser.As("Admin");
        // MauiProgram's registrations that the shell resolves for the products page.
        var services = new ServiceCollection()
            .AddSingleton<IDatabaseService>(db).AddSingleton<IAlertService>(alerts).AddSingleton(auth)
            .AddSingleton(new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db)))
            .AddTransient<ProductViewModel>().AddTransient<ProductsPage>()
            .BuildServiceProvider();
        // The shell needs a badge service. This one reads notifications from the same database for
        // the same signed-in user.
        var badges = new NotificationBadgeService(new NotificationCenter(db.GetConnection, () => DateTime.UtcNow), auth.GetCurrentUserAsync);

        // The route is navigated before the shell becomes the window's page. The products page
        // comes from the service provider, and its binding context is the view model the test then
        // drives.
        var vm = await _app.OnMainThread(async () =>
        {
            var shell = new AppShell(auth, alerts, new ToastService(), badges, services);
            await shell.GoToAsync("//ProductsPage");
            _app.Window.Page = shell;
            return (ProductViewModel)shell.CurrentPage.BindingContext;
        });

        // Runs the action that opens the form, waits for the modal and returns its view model. The
        // check inside confirms the form got the shell's toast host like other pages.
        async Task<AddProductModalViewModel> OpenFormAsync(Action open)
        {
            await _app.OnMainThread(() => { open(); return Task.FromResult(0); });
            var modal = await Eventually.WaitAsync(() => _app.OnMainThread(() =>
                Task.FromResult(Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().FirstOrDefault())), "The form never opened.");
            return await _app.OnMainThread(() =>
            {
                // The shell has moved the form's content under its toast host, as for every page it shows.
                Assert.Contains(modal.Content.GetVisualTreeDescendants(), v => v is CalneRel.Controls.ToastHost);
                return Task.FromResult((AddProductModalViewModel)modal.BindingContext);
            });
        }
        // Fills the form, clicks Save, waits until the modal has left the stack, then reads back
        // KF01. Both saves in this test use that code, so the add and the edit return the same
        // row.
        async Task<Product> SaveAsync(AddProductModalViewModel form, Action<AddProductModalViewModel> fill)
        {
            await _app.OnMainThread(() =>
            {
                fill(form);
                Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().Single().FindByName<Button>("SaveButton").SendClicked();
                return Task.FromResult(0);
            });
            await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
                !Shell.Current.Navigation.NavigationStack.OfType<AddProductModal>().Any() ? "" : null)),
                "The form was never saved: " + string.Join("; ", alerts.Errors));
            return (await db.GetProductByCodeAsync("KF01"))!;
        }

        // The tax code is left unset. The saved product must therefore carry E, plus the import
        // validator's default unit and goods category.
        var added = await SaveAsync(await OpenFormAsync(() => vm.AddProductCommand.Execute(null)), form =>
        {
            form.ProductCode = "KF01";
            form.Name = "Kafe Espresso";
            form.Price = "1.50";
            form.Category = "Pije";
        });
        Assert.Equal(("E", ProductImportValidate.DefaultUnit, ProductImportValidate.DefaultGoodsCategory), (added.TaxRateCode, added.Unit, added.CategoryCode));

        // Editing only the price keeps the product's category and its codes.
        added.TaxRateCode = "A";
        added.Unit = "KG";
        added.CategoryCode = "G2";
        // The codes are changed directly in the database, not through the form. The edit below can
        // then show that it keeps values the form never set.
        Assert.True(await db.UpdateProductAsync(added, added));
        var stored = (await db.GetProductByCodeAsync("KF01"))!;
        // The edit changes only the price. The codes, unit and category must come back as stored,
        // and 1.80 must round-trip as the price with VAT.
        var edited = await SaveAsync(await OpenFormAsync(() => vm.EditProductCommand.Execute(stored)), form => form.Price = "1.80");
        Assert.Equal(("A", "KG", "G2", "Pije"), (edited.TaxRateCode, edited.Unit, edited.CategoryCode, edited.Category));
        Assert.Equal(1.80m, decimal.Round(edited.PriceWithVat, 2));
        Assert.Empty(alerts.Errors);
    }
}
