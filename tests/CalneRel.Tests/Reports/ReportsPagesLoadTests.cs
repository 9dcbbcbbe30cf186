using CalneRel.Services;
using CalneRel.Services.Reports;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The area's pages inflate their XAML over their view models in the headless app (XAML is read at
/// run time, so a wrong element or name shows only here).
/// </summary>
[Collection("Headless")]
public sealed class ReportsPagesLoadTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public ReportsPagesLoadTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task TransactionsAndReportsPages_LoadOverTheirViewModels()
    {
        var db = _profile.Database();
        var ok = await _app.OnMainThread(async () =>
        {
            var transactions = new TransactionsPage(new TransactionsViewModel(db, null!, null!, null!, null!, null!, null!));
            // The idiom is not Phone here, so the page picks the desktop row template.
            var list = (CollectionView)((Grid)transactions.Content).Children.OfType<CollectionView>().Single();
            Assert.Same(transactions.Resources["TxnRowDesktop"], list.ItemTemplate);

            var reportsVm = new ReportsViewModel(db, new ReportExportService(db, new PreferencesService()), new RecordingAlerts());
            var reports = new ReportsPage(reportsVm);
            Assert.Same(reportsVm, reports.BindingContext);
            await reportsVm.LoadAsync();
            return true;
        });
        Assert.True(ok);
        await db.GetDatabaseConnection().CloseAsync();
    }
}
