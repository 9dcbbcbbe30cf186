/*
 * Exercises the reports area's view models against the program's database, export service and
 * fiscal transmission ledger on a throw-away profile. SaleAsync stores one fiscalized sale with a
 * single item. Each test seeds sales at chosen times and amounts, then loads a view model and
 * checks its totals, paging, filters or ledger rows. The period report is also exported to CSV,
 * and the ledger test drives the navigation intent in the same order the ledger page does on
 * appearing.
 */
using CalneRel.Core.Audit;
using CalneRel.Core.Navigation;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Export;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Reports;
using CalneRel.Tests.Products;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The reports area's jobs on a throw-away profile: the view models over the program's own
/// DatabaseService, export service and transmission ledger.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class ReportsJobTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>
    /// Stores a confirmed sale whose total is net + tax, e.g. 10 + 1.8 = 11.8, while the item's
    /// TotalAmount holds the net. An empty nuikf leaves FiscalNumber blank.
    /// </summary>
    private static async Task<Transaction> SaleAsync(DatabaseService db, string number, DateTime when, decimal net, decimal tax,
        string payment = "Cash", string nuikf = "")
    {
        var sale = new Transaction
        {
            TransactionNumber = number, TransactionDate = when, CreatedDate = when,
            SubTotal = net, TaxAmount = tax, TotalAmount = net + tax, PaymentMethod = payment,
            Status = "Fiscalized", SubmissionState = "Confirmed", CustomerName = "Person Fizik", FiscalNumber = nuikf,
        };
        var items = new List<TransactionItem>
        {
            new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 1m, UnitPrice = net, TaxRate = 0.18m, TaxAmount = tax, TotalAmount = net },
        };
        return (await db.CreateTransactionWithItemsAsync(sale, items))!;
    }

    [Fact]
    public async Task PeriodReport_IsBuiltFromTheSalesAndExported()
    {
        var db = _profile.Database();
        var today = DateTime.Today.AddHours(10);
        await SaleAsync(db, "RCP-A", today, 10m, 1.8m);
        await SaleAsync(db, "RCP-B", today.AddMinutes(5), 20m, 3.6m, "Card");
        // Forty days back, outside a today-only range. Its 50 + 9 = 59.00 must stay out of both
        // the totals and the CSV.
        await SaleAsync(db, "RCP-OLD", today.AddDays(-40), 50m, 9m);

        var alerts = new RecordingAlerts();
        var vm = new ReportsViewModel(db, new ReportExportService(db, new PreferencesService()), alerts);
        vm.StartDate = DateTime.Today;
        vm.EndDate = DateTime.Today;
        await vm.LoadAsync();

        // Only RCP-A and RCP-B count: 11.8 + 23.6 = 35.4 in sales and 1.8 + 3.6 = 5.4 VAT, paid by
        // Cash and Card.
        Assert.Equal(2, vm.TransactionCount);
        Assert.Equal(35.4m, vm.TotalSales);
        Assert.Equal(5.4m, vm.Vat);
        Assert.Equal(new[] { "Card", "Cash" }, vm.Payments.Select(p => p.Method).OrderBy(m => m));

        var result = await vm.ExportAsync();
        Assert.True(result.Success, result.Error);
        var csv = await File.ReadAllTextAsync(result.FilePath!);
        Assert.Contains("35.40", csv);
        Assert.DoesNotContain("59.00", csv);
        // The export must report the saved file's path through the alerts.
        Assert.Contains(result.FilePath!, alerts.Shown);
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task TransactionsList_PagesAndFilters()
    {
        var db = _profile.Database();
        var start = DateTime.Today.AddHours(8);
        // PageSize + 5 sales, one minute apart. Every fifth one (i = 0, 5, …, 50) is paid by card,
        // 11 in all.
        for (int i = 0; i < TransactionsViewModel.PageSize + 5; i++)
            await SaleAsync(db, $"RCP{i:D4}", start.AddMinutes(i), 1m, 0.18m, i % 5 == 0 ? "Card" : "Cash");

        var vm = new TransactionsViewModel(db, null!, null!, null!, null!, null!, null!);
        await vm.RefreshAsync();
        Assert.Equal(TransactionsViewModel.PageSize, vm.Transactions.Count);
        // Newest first: i = 54 is the latest sale. The totals below put the count at 55, which is
        // PageSize + 5.
        Assert.Equal("RCP0054", vm.Transactions[0].TransactionNumber);
        Assert.True(vm.HasMore);
        Assert.Equal(55, vm.TotalCount);
        Assert.Equal(55, vm.TodayCount);

        // The next page brings the remaining 5 rows, and the distinct-id count shows none was
        // loaded twice.
        await vm.LoadMoreAsync();
        Assert.Equal(55, vm.Transactions.Select(t => t.Id).Distinct().Count());
        Assert.False(vm.HasMore);

        vm.SelectedPayment = vm.PaymentOptions.Single(o => o.Value == "Card");
        await vm.RefreshAsync();
        Assert.Equal(11, vm.TotalCount);
        Assert.All(vm.Transactions, t => Assert.Equal("Card", t.PaymentMethod));
        // RangeCount still counts every sale in the date range; only TotalCount follows the
        // payment filter.
        Assert.Equal(55, vm.RangeCount);

        // The card filter is still set. RCP0010 has i = 10, a card sale, so it still matches.
        vm.SearchText = "RCP0010";
        await vm.RefreshAsync();
        Assert.Equal("RCP0010", Assert.Single(vm.Transactions).TransactionNumber);

        vm.ReleaseRows();
        Assert.Empty(vm.Transactions);
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task Ledger_ListsEntriesAndFollowsANuikfIntent()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // MauiProgram's ledger with its anchor, started as App starts it.
        var ledger = new FiscalTransmissionLedger(db, _profile.Keys, null, new TransmissionLedgerAnchorService(
            new SecureStoreAuditChainAnchorStore(_profile.Keys, AuditChainKind.TransmissionLedger)));
        await ledger.StartAsync();
        var now = DateTime.Now;
        // Two sales, each then recorded as sent and confirmed, so the ledger holds four entries.
        await SaleAsync(db, "RCP-1", now, 10m, 1.8m, nuikf: "NUIKF-AAAA");
        await SaleAsync(db, "RCP-2", now, 20m, 3.6m, nuikf: "NUIKF-BBBB");
        foreach (var (number, nuikf) in new[] { ("RCP-1", "NUIKF-AAAA"), ("RCP-2", "NUIKF-BBBB") })
        {
            var ctx = new FiscalTransmissionContext { TransactionNumber = number, Nuikf = nuikf, AttemptNumber = 1, Environment = "Test", Trigger = "manual" };
            await ledger.RecordSentAsync(ctx);
            await ledger.RecordOutcomeAsync(ctx, FiscalTransmissionLedger.Phase.Confirmed, 200, "{}", "FIC-" + number, null, null, "ok");
        }

        var intent = new FiscalLedgerNavigationIntent();
        var vm = new FiscalLedgerViewModel(ledger, db, new RecordingAlerts(), new UntransmittedAtkExportService(db, new PreferencesService()), SignedInUser.As("Admin"));

        // As FiscalLedgerPage.OnAppearing: consume the intent, then load.
        vm.FilterNuikf = intent.ConsumePendingNuikf();
        await vm.LoadAsync();
        var header = Assert.Single(vm.LedgerRows, r => r.IsHeader);
        // The header's count is text. IsToday holds because every entry was recorded now.
        Assert.Equal("4", header.Count);
        Assert.True(header.IsToday);
        Assert.Equal(4, vm.LedgerRows.Count(r => r.IsRow));
        Assert.False(vm.IsFiltered);

        intent.SetPendingNuikf("NUIKF-BBBB");
        vm.FilterNuikf = intent.ConsumePendingNuikf();
        await vm.LoadAsync();
        Assert.True(vm.IsFiltered);
        var rows = vm.LedgerRows.Where(r => r.IsRow).ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal("NUIKF-BBBB", r.Receipt));
        // Both of RCP-2's entries show its total, 20 + 3.6 = 23.6, in N2 form.
        Assert.All(rows, r => Assert.Equal((23.6m).ToString("N2"), r.Amount));
        // Consuming clears the pending value, so a second read returns null.
        Assert.Null(intent.ConsumePendingNuikf());

        // The command runs without being awaited, and the pause gives the chain check time to set
        // its status.
        vm.VerifyChainCommand.Execute(null);
        await Task.Delay(200);
        Assert.True(vm.HasChainStatus);
        await db.GetDatabaseConnection().CloseAsync();
    }
}
