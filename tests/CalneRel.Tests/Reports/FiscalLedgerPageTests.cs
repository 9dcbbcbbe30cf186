/*
 * Puts FiscalLedgerPage and its view model on a throw-away profile in the headless app and checks
 * what the page shows. A transmission ledger is started, and a coupon sold five days earlier is
 * recorded as sent and then confirmed. A second coupon is stored as printed but never sent. After
 * loading the view model as the page would on appearing, the test reads the ledger rows and finds
 * the QR overlay and the ATK card by walking up from their buttons. It then clicks the CSV export
 * and waits for the alert that names the saved file.
 */
using CalneRel.Core.Audit;
using CalneRel.Core.Navigation;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Export;
using CalneRel.Services.Interfaces;
using CalneRel.Tests.Products;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The fiscal ledger page over its view model as MauiProgram joins them, on a throw-away profile in
/// the headless app: a coupon sent days after its sale shows its amount, the QR overlay stays hidden,
/// and the administrator's ATK export saves a CSV listing the coupon never sent.
/// </summary>
[Collection("Headless")]
public sealed class FiscalLedgerPageTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public FiscalLedgerPageTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task LateCouponShowsItsAmount_AndTheAtkExportListsTheUnsentOne()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // Built with the profile's keys and an anchor store for the transmission-ledger chain.
        // StartAsync runs before anything is recorded.
        var ledger = new FiscalTransmissionLedger(db, _profile.Keys, null, new TransmissionLedgerAnchorService(
            new SecureStoreAuditChainAnchorStore(_profile.Keys, AuditChainKind.TransmissionLedger)));
        await ledger.StartAsync();

        // Sold five days ago, sent from the offline queue today.
        var soldAt = DateTime.Now.AddDays(-5);
        await db.CreateTransactionAsync(new Transaction
        {
            TransactionNumber = "RCP-LATE", TransactionDate = soldAt, CreatedDate = soldAt, TotalAmount = 12.5m,
            PaymentMethod = "Cash", Status = "Fiscalized", SubmissionState = "Confirmed", IsSynced = true, FiscalNumber = "NUIKF-LATE",
        });
        var ctx = new FiscalTransmissionContext { TransactionNumber = "RCP-LATE", Nuikf = "NUIKF-LATE", AttemptNumber = 1, Environment = "Test", Trigger = "queue" };
        // One send and one confirmed outcome are recorded, which gives this coupon its own ledger
        // entries.
        await ledger.RecordSentAsync(ctx);
        await ledger.RecordOutcomeAsync(ctx, FiscalTransmissionLedger.Phase.Confirmed, 200, "{}", "FIC-LATE", null, null, "ok");
        // Printed, never sent.
        await db.CreateTransactionAsync(new Transaction
        {
            TransactionNumber = "RCP-UNSENT", TransactionDate = DateTime.Now.AddHours(-1), CreatedDate = DateTime.Now.AddHours(-1), TotalAmount = 3m,
            PaymentMethod = "Cash", Status = "Printed", SubmissionState = "NotSent", FiscalNumber = "NUIKF-UNSENT",
        });

        var alerts = new RecordingAlerts();
        var vm = new FiscalLedgerViewModel(ledger, db, alerts, new UntransmittedAtkExportService(db, new PreferencesService()), SignedInUser.As("Admin"));
        var page = await _app.OnMainThread(() =>
        {
            Accounts.AccountsTestParts.UseAppStyles();
            return Task.FromResult(new FiscalLedgerPage(vm, new FiscalLedgerNavigationIntent()));
        });
        // As the page's OnAppearing loads it.
        await _app.OnMainThread(async () => { await vm.LoadAsync(); return 0; });

        // Formatted with N2 in the current culture, as the asserts expect the view model to format
        // amounts. The comparison therefore holds under any test culture.
        var amount = 12.5m.ToString("N2");
        Assert.Equal(amount, Assert.Single(vm.LedgerRows, r => r.IsHeader).Total);
        Assert.All(vm.LedgerRows.Where(r => r.IsRow), r => Assert.Equal(amount, r.Amount));

        // The close button sits inside the QR overlay grid and the CSV button inside the ATK card.
        // The nearest Grid and Border above each button are the elements whose visibility is
        // checked.
        var (qrOverlay, atkCard, atkCsv) = await _app.OnMainThread(() =>
        {
            var buttons = page.GetVisualTreeDescendants().OfType<Button>().ToList();
            var close = buttons.Single(b => b.Command == vm.HideQrCommand);
            var csv = buttons.Single(b => b.Command == vm.ExportAtkCsvCommand);
            return Task.FromResult((Ancestor<Grid>(close), Ancestor<Border>(csv), csv));
        });
        Assert.False(qrOverlay.IsVisible);
        Assert.True(atkCard.IsVisible);

        await _app.OnMainThread(() => { atkCsv.SendClicked(); return Task.FromResult(0); });
        // Formatting with an empty argument leaves only the message's fixed text. The rest of the
        // shown message is then read as the file path, so this relies on the path coming at the
        // end of the message.
        var done = string.Format(AppResources.AtkExportDoneFormat, "");
        // The wait also stops on an "error:" entry, so a failed export fails the assertion below
        // instead of timing out.
        var shown = await Eventually.WaitAsync(() => Task.FromResult(alerts.Shown.FirstOrDefault(s => s.StartsWith(done) || s.StartsWith("error:"))), "The ATK export never finished.");
        Assert.StartsWith(done, shown);
        var csvText = await File.ReadAllTextAsync(shown[done.Length..]);
        Assert.Contains("RCP-UNSENT", csvText);
        // RCP-LATE was transmitted, so only the unsent coupon is expected in the file.
        Assert.DoesNotContain("RCP-LATE", csvText);
    }

    /// <summary>
    /// Starts at the element itself and follows Parent links until it reaches one of type T. The
    /// element is expected to have such an ancestor.
    /// </summary>
    private static T Ancestor<T>(Element element) where T : Element
    {
        while (element is not T)
            element = element.Parent;
        return (T)element;
    }
}
