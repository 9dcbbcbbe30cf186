using CalneRel.Resources.Strings;
using CalneRel.HeadlessHost;
using CalneRel.Services;
using CalneRel.Services.Catalog;
using CalneRel.Services.Connector;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Products;

/// <summary>
/// A CSV picked on the import screen is previewed and validated (the bad row shown with its
/// reason), and applying it writes the accepted rows to the catalogue.
/// </summary>
[Collection("Headless")]
public sealed class ProductImportJobTests : IDisposable
{
    private readonly HeadlessAppFixture _app;
    private readonly TestProfile _profile = new();

    public ProductImportJobTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task PickedCsv_IsPreviewed_RejectsTheBadRow_AndCommitsTheRest()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var file = Path.Combine(_profile.Root, "produkte.csv");
        await File.WriteAllTextAsync(file,
            "Kodi;Emri;Cmimi;TVSH;Kategoria\n" +
            "KF01;Kafe;1,50;18;Pije\n" +
            "UJ01;Ujë;0,80;18;Pije\n" +
            "BR01;;2,00;18;Ushqim\n");
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));

        HeadlessPlatform.FilePicker.NextFile = file;
        await _app.OnMainThread(() => { vm.PickFileCommand.Execute(null); return Task.FromResult(0); });
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.HasPreview && !vm.IsBusy ? "" : null)), "No preview.");

        Assert.Equal(string.Format(AppResources.ImpChipNew, 2), vm.NewChipText);
        Assert.Equal(string.Format(AppResources.ImpChipReject, 1), vm.RejectChipText);
        Assert.True(vm.ShowingRejected);
        var rejected = Assert.Single(vm.PageRows);
        Assert.Equal("BR01", rejected.Code);
        Assert.Equal(AppResources.Get("ImpBlankName"), rejected.Reason);

        await _app.OnMainThread(() => { vm.ApplyCommand.Execute(null); return Task.FromResult(0); });
        await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count > 0 ? "" : null), "The import was never applied.");
        Assert.Equal(string.Format(AppResources.ImpAppliedFormat, 2, 0), alerts.Successes.Single());
        var kafe = await db.GetProductByCodeAsync("KF01");
        Assert.Equal(1.50m, decimal.Round(kafe!.PriceWithVat, 2));
        Assert.Null(await db.GetProductByCodeAsync("BR01"));
        Assert.Empty(alerts.Errors);
    }
}
