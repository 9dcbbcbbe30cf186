/*
 * Exercises the fiscal-year archives settings page on a throw-away profile in the headless app. A
 * first admin is signed up, a transmission ledger is started, and one completed, confirmed sale is
 * inserted in 2020, so that year is eligible. The page's Create button on that year's card seals
 * an archive. The Purge button then opens a prompt, and accepting it with no year typed must leave
 * the archive sealed and show a mismatch banner. FindCards reaches the cards through the page's
 * fixed layout.
 */
using CalneRel.Core.Accounts;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Archival;
using CalneRel.Resources.Strings;
using CalneRel.Tests.Accounts;
using CalneRel.Tests.Products;
using CalneRel.Tests.Ui;
using CalneRel.Views;

namespace CalneRel.Tests.Settings;

/// <summary>
/// Settings → fiscal-year archives over FiscalYearArchiveService as MauiProgram builds it, on a
/// throw-away profile in the headless app.
/// </summary>
[Collection("Headless")]
public sealed class FiscalYearArchivesPageTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public FiscalYearArchivesPageTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        // PasswordChangeGate is reached through the type, so it is set to Satisfied here, before
        // the profile goes.
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task ClosedYear_IsListedAsEligible_ArchivedFromThePage_AndPurgedOnlyForATypedYear()
    {
        var (auth, db, _) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        // The ledger's anchor store uses the profile's keys under the TransmissionLedger chain
        // kind. It is started before the archive service uses it.
        var ledger = new FiscalTransmissionLedger(db, _profile.Keys, null, new TransmissionLedgerAnchorService(
            new SecureStoreAuditChainAnchorStore(_profile.Keys, AuditChainKind.TransmissionLedger)));
        await ledger.StartAsync();
        var archives = new FiscalYearArchiveService(db, new PreferencesService(), ledger, _profile.Keys);
        var conn = db.GetDatabaseConnection();
        // The sale's 2020 date, with its Confirmed and Completed states, is what makes 2020 a
        // closed year the page can archive.
        var sale = new Transaction
        {
            TransactionNumber = "C-1", TransactionDate = new DateTime(2020, 3, 1, 10, 0, 0), TotalAmount = 10m,
            SubmissionState = "Confirmed", Status = "Completed", IssuanceChannel = "Local",
        };
        await conn.InsertAsync(sale);
        // The item uses sale.Id as read after the insert above.
        await conn.InsertAsync(new TransactionItem { TransactionId = sale.Id, ProductCode = "P1", ProductName = "Bukë", Quantity = 1, UnitPrice = 10m });

        var page = await _app.OnMainThread(async () =>
        {
            // The app's styles are loaded before the page is built, since its XAML is inflated
            // against them.
            AccountsTestParts.UseAppStyles();
            var p = new FiscalYearArchivesPage(auth, archives, new ToastService());
            // The lists are loaded through OnActivatedAsync; a bare construction would leave them
            // empty.
            await p.OnActivatedAsync();
            return p;
        });

        Assert.Null(page.PageErrorMessage);
        var year = Assert.Single(page.EligibleYears, r => r.Year == 2020);
        Assert.True(year.IsAllowed);
        Assert.True(year.CanCreate);
        Assert.False(page.HasArchives);

        // The Create button on the year's card archives it, and the list reloads.
        await _app.OnMainThread(() =>
        {
            // The card is matched by its BindingContext, the same row instance that EligibleYears
            // returned.
            var card = (Border)FindCards(page, page.EligibleYears).Single(c => c.BindingContext == year);
            var create = ((VerticalStackLayout)card.Content!).Children.OfType<Button>().Single();
            create.SendClicked();
            return Task.FromResult(true);
        });
        // Polls for up to 200 × 25 ms, about five seconds, for the archive to appear after the
        // reload.
        for (var i = 0; i < 200 && !page.HasArchives; i++) await Task.Delay(25);

        var sealedRow = Assert.Single(page.Archives);
        Assert.Equal(2020, sealedRow.Year);
        Assert.True(sealedRow.CanPurge);
        Assert.Equal(FiscalYearArchiveState.Sealed, sealedRow.State);
        Assert.DoesNotContain(page.EligibleYears, r => r.Year == 2020 && r.IsAllowed);

        // Purge asks for the year to be typed: accepting its prompt as it opens purges nothing.
        var host = await _app.OnMainThread(() =>
        {
            // The page is hosted in a ContentPage set on the window and given as HostPage, so its
            // purge prompt has a navigation stack to open on.
            var h = new ContentPage { Content = page };
            _app.Window.Page = h;
            page.HostPage = h;
            var card = (Border)FindCards(page, page.Archives).Single();
            ((VerticalStackLayout)card.Content!).Children.OfType<Button>().Single(b => b.Text == AppResources.ArchivePurgeButton).SendClicked();
            return Task.FromResult(h);
        });
        // The prompt is read as the newest modal page on the host.
        var prompt = await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(host.Navigation.ModalStack.LastOrDefault())),
            "The purge prompt never opened.");
        await _app.OnMainThread(() =>
        {
            // The prompt is accepted with its year field left as it opened.
            prompt.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == AppResources.ArchivePurgeConfirmAccept).SendClicked();
            return Task.FromResult(0);
        });
        await Eventually.WaitAsync(() => Task.FromResult(page.HasStatusBanner ? "" : null), "No banner after the untyped purge prompt.");
        Assert.Equal(AppResources.ArchivePurgeMismatch, page.StatusBanner);
        // The archive stays Sealed, showing that the mismatch purged nothing.
        Assert.Equal(FiscalYearArchiveState.Sealed, Assert.Single(page.Archives).State);
    }

    /// <summary>
    /// Cards are found through the page's fixed layout: the Grid's first child, a ScrollView, then
    /// the stack whose bindable ItemsSource is the given list.
    /// </summary>
    private static IEnumerable<View> FindCards(FiscalYearArchivesPage page, System.Collections.IEnumerable source) =>
        ((VerticalStackLayout)((ScrollView)((Grid)page.Content).Children[0]).Content)
            .Children.OfType<VerticalStackLayout>()
            .Single(l => BindableLayout.GetItemsSource(l) == source)
            .Children.Cast<View>();
}
