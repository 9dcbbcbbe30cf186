/*
 * Tests the transactions page's row actions end to end. Each test builds a till connected to a
 * local AtkServer, issues one sale through it and shows the page inside a Shell, so that route
 * navigation and modal pages work. Tap sets the answer RecordingAlerts will give the action sheet
 * and then selects the sale's row, which opens the sheet. The tests then poll with Eventually for
 * the asynchronous results: a pushed returns page, coupons on the server, a modal preview or a
 * refreshed row.
 */
using System.Reflection;
using CalneRel.Core.Email;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Email;
using CalneRel.Services.Interfaces;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Connector;
using CalneRel.Tests.Fiscal;
using CalneRel.Tests.Print;
using CalneRel.Tests.Products;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The transactions page in the shell over a sale confirmed by the ATK stand-in: a tapped row offers
/// its actions (the sheet answers as <see cref="RecordingAlerts.Pick"/>), and the status filter holds
/// across refreshes. The licence and the emblem gate are stepped past only by the test's own services
/// (TillDoubles' licence, the coupon printer behind the gate).
/// </summary>
[Collection("Headless")]
public sealed class TransactionRowActionsTests : IDisposable
{
    private readonly TestProfile _profile = new();
    /// <summary>
    /// Made per test instance, so _atk.Coupons holds only this test's coupons, with the issued sale
    /// already counted as one.
    /// </summary>
    private readonly AtkServer _atk = AtkServer.Start();
    private readonly HeadlessAppFixture _app;

    public TransactionRowActionsTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        _atk.Dispose();
        _profile.Dispose();
    }

    /// <summary>
    /// Bundles what ListAsync built, so a test can make a second view model over the same till,
    /// printer and email service.
    /// </summary>
    private sealed record List(ConnectorTill Till, Transaction Sale, TransactionsViewModel Vm, TransactionsPage Page,
        RecordingAlerts Alerts, IThermalPrinterService Printer, CouponEmailService Email);

    /// <summary>The page as AppShell shows it, listing one issued sale.</summary>
    private async Task<List> ListAsync()
    {
        var till = await ConnectorTill.BuildAsync(_profile, _atk);
        var sale = await FiscalIssuanceTests.IssuedSaleAsync(new FiscalIssuanceTests.Setup(till.Db, till.Prefs, till.Fiscal, till.Snapshots));
        var alerts = new RecordingAlerts();
        // The printer and the email loader come from CouponEmailTests, so coupon PDFs pass the
        // emblem gate only inside this test's services.
        var printer = CouponEmailTests.PdfBehindGatePrinter.Create();
        var email = new CouponEmailService(new CouponEmailDeliveryStore(() => till.Db.GetDatabaseConnection(), () => DateTime.UtcNow),
            new CouponEmailSettingsStore(till.Prefs, _profile.Keys), new SmtpCouponEmailTransport(), printer, till.Prefs, till.Db,
            new DeviceMailAppHandOff(), new CouponEmailTests.LoaderBehindGate());
        // Signed in as Admin so every row action is offered; the cancel test builds an Operator
        // view model to see the refusal.
        var vm = new TransactionsViewModel(till.Db, till.Fiscal, printer, email, alerts, SignedInUser.As("Admin"), new NavigationService(null!));
        var page = await _app.OnMainThread(() =>
        {
            var p = new TransactionsPage(vm);
            // The page has to sit in a Shell so that Shell.Current navigation, the returns route
            // and the modal preview, has a place to go.
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = p } } };
            return Task.FromResult(p);
        });
        // Refreshed on the main thread because it replaces the bound Transactions list; the wait
        // below makes sure the sale is listed before any tap.
        await _app.OnMainThread(async () => { await vm.RefreshAsync(); return 0; });
        // Eventually.WaitAsync ends on a non-null result, so "" means the sale was found and null
        // means keep polling.
        await Eventually.WaitAsync(() => Task.FromResult(vm.Transactions.Any(t => t.Id == sale.Id) ? "" : null), "the sale was never listed");
        return new List(till, sale, vm, page, alerts, printer, email);
    }

    private Task Tap(List list, string action) => _app.OnMainThread(() =>
    {
        // Pick is set before the selection, because selecting the row opens the sheet, which
        // answers with whatever Pick holds at that moment.
        list.Alerts.Pick = action;
        list.Page.FindByName<CollectionView>("TransactionsList").SelectedItem = list.Vm.Transactions.Single(t => t.Id == list.Sale.Id);
        return Task.FromResult(0);
    });

    [Fact]
    public async Task Return_OpensReturnItemsPageForTheSale()
    {
        var list = await ListAsync();
        // AppShell's route (which another test's AppShell may have registered), its page made as the
        // program's container makes it.
        Routing.UnRegisterRoute("ReturnItemsPage");
        Routing.RegisterRoute("ReturnItemsPage", new PageRoute(() => new ReturnItemsPage(new ReturnItemsViewModel(list.Till.Fiscal,
            list.Till.Db, list.Printer, new NavigationService(null!), list.Alerts, SignedInUser.As("Admin")))));
        try
        {
            await Tap(list, AppResources.TxnActionReturn);

            // Waits until the current page is the returns page whose view model has loaded the
            // sale's two lines.
            var returns = await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(
                Shell.Current.CurrentPage is ReturnItemsPage { BindingContext: ReturnItemsViewModel { Lines.Count: 2 } vm } ? vm : null)),
                "the returns page never opened for the sale");
            Assert.Equal(list.Sale.TransactionNumber, returns.OriginalNumber);
        }
        finally
        {
            Routing.UnRegisterRoute("ReturnItemsPage");
        }
    }

    [Fact]
    public async Task Return_ConfirmedTwiceWhileTheUserIsLookedUp_IssuesOneReturnCoupon()
    {
        var list = await ListAsync();
        var alerts = new RecordingAlerts();
        // DispatchProxy builds an IAuthenticationService whose first user lookup is held open, so
        // the two Confirm presses overlap.
        var auth = DispatchProxy.Create<IAuthenticationService, HeldFirstLookup>();
        var returns = new ReturnItemsViewModel(list.Till.Fiscal, list.Till.Db, list.Printer, new NavigationService(null!), alerts, auth);
        await returns.LoadAsync(list.Sale.Id);
        returns.Lines[0].ReturnQuantity = 1m;

        // A double tap: the second press comes while the first press's user lookup is still out,
        // and that lookup answers a second later.
        await _app.OnMainThread(() => { returns.ConfirmCommand.Execute(null); returns.ConfirmCommand.Execute(null); return Task.FromResult(0); });
        // The delay lets the second press finish on its own before the first is released; before
        // counts the alerts so far, so the wait below notices when the first press ends.
        await Task.Delay(1500);
        var before = alerts.Shown.Count;
        ((HeldFirstLookup)(object)auth).Answer();

        await Eventually.WaitAsync(() => Task.FromResult(alerts.Shown.Count > before ? "" : null), "the first return never finished");
        var sale = list.Sale.Id;
        // One return row points at the sale, and the server holds two coupons, the sale and a
        // single return, so the doubled press issued only once.
        Assert.Equal(1, await list.Till.Db.GetDatabaseConnection().Table<Transaction>().Where(t => t.CorrectsTransactionId == sale).CountAsync());
        Assert.Equal(2, _atk.Coupons.Count);
    }

    /// <summary>An administrator's lookup whose first answer waits for <see cref="Answer"/>; later ones answer at once.</summary>
    public class HeldFirstLookup : DispatchProxy
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the held confirm from resuming inline inside
        /// Answer's TrySetResult on the test thread.
        /// </summary>
        private readonly TaskCompletionSource<User?> _first = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _calls;

        public void Answer() => _first.TrySetResult(new User { Id = 1, Username = "manager", Role = "Admin" });

        /// <summary>
        /// Only GetCurrentUserAsync is supported: Interlocked.Increment gives the first call the
        /// held task and every later call an admin user at once, and any other member throws
        /// NotSupportedException with its name.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == nameof(IAuthenticationService.GetCurrentUserAsync)
                ? Interlocked.Increment(ref _calls) == 1 ? _first.Task : Task.FromResult<User?>(new User { Id = 1, Username = "manager", Role = "Admin" })
                : throw new NotSupportedException(targetMethod?.Name);
    }

    [Fact]
    public async Task Cancel_AfterItsConfirmation_IsRegisteredAtAtk_AndTheRefreshedRowShowsCancelled()
    {
        var list = await ListAsync();
        var operatorAlerts = new RecordingAlerts { Pick = AppResources.TxnActionCancel };
        var operatorList = new TransactionsViewModel(list.Till.Db, list.Till.Fiscal, list.Printer, list.Email, operatorAlerts,
            SignedInUser.As("Operator"), new NavigationService(null!));
        // An Operator asking for row actions gets only the no-permission message, with no sheet
        // offered.
        await operatorList.ShowRowActionsAsync(list.Sale);
        Assert.Equal(new[] { AppResources.NoPermissionMsg }, operatorAlerts.Shown);

        await Tap(list, AppResources.TxnActionCancel);

        var row = await Eventually.WaitAsync(() => Task.FromResult(
            list.Vm.Transactions.FirstOrDefault(t => t.Id == list.Sale.Id && t.HasCommittedCancellation)), "the row was never refreshed");
        // Exactly one server coupon has Type 2, and its ReferenceNo must match the sale's ATK
        // coupon id.
        var cancellation = Assert.Single(_atk.Coupons.Values, c => c.Type == 2);
        Assert.Equal(list.Sale.AtkCouponIdText, cancellation.ReferenceNo);
        Assert.Contains(AppResources.CancelDoneMsg, list.Alerts.Shown);
        var status = await _app.OnMainThread(() =>
        {
            // The row template is inflated by hand and bound to the refreshed row; the status
            // label is read as child 4 of its Grid, so reordering the template's children breaks
            // this check.
            var view = (Grid)list.Page.FindByName<CollectionView>("TransactionsList").ItemTemplate.CreateContent();
            view.BindingContext = row;
            return Task.FromResult(((Label)view.Children[4]).Text);
        });
        Assert.Equal(AppResources.TxnStatusCancelled, status);

        // Every line is returned now: a second cancel is refused, and the refusal is shown.
        await Tap(list, AppResources.TxnActionCancel);
        // The refusal text starts with the CancelFailedFormat message formatted with an empty
        // argument, so the match needs only the format's fixed leading part.
        await Eventually.WaitAsync(() => Task.FromResult(list.Alerts.Shown.FirstOrDefault(s => s.StartsWith("error: " + string.Format(AppResources.CancelFailedFormat, "")))),
            "the second cancel was not refused");
        // Still two coupons: the refused cancel registered nothing new at the server.
        Assert.Equal(2, _atk.Coupons.Count);
    }

    [Fact]
    public async Task Preview_ShowsTheCoupon_AndItsSenderMailsThePdf()
    {
        var list = await ListAsync();
        using var smtp = new CouponEmailTests.SmtpSink();
        // SMTP goes to the local sink on loopback with no encryption, which AllowUnencrypted must
        // permit.
        await new CouponEmailSettingsStore(list.Till.Prefs, _profile.Keys).SaveAsync(CouponEmailSettings.Empty with
        {
            Method = CouponEmailMethod.Smtp, Host = "127.0.0.1", Port = smtp.Port, Security = SmtpSecurity.None,
            AllowUnencrypted = true, FromAddress = "kupon@shitorja.test", FromDisplayName = "Shitorja Test",
        });

        await Tap(list, AppResources.TxnActionPreview);

        var preview = await Eventually.WaitAsync(() => _app.OnMainThread(() =>
            Task.FromResult(Shell.Current.Navigation.ModalStack.OfType<CouponPreviewPage>().FirstOrDefault())), "the preview never opened");
        var status = await _app.OnMainThread(() =>
        {
            Assert.Equal("NUIKF: " + list.Sale.FiscalNumber, preview.FindByName<Label>("NuikfLabel").Text);
            Assert.False(preview.FindByName<Label>("WarningLabel").IsVisible);
            Assert.NotNull(preview.FindByName<Image>("CouponImage").Source);
            preview.FindByName<Entry>("RecipientEntry").Text = "klient@example.test";
            preview.FindByName<Button>("SendEmailButton").SendClicked();
            // The status label is returned so the wait below can poll its text while the send
            // finishes asynchronously.
            return Task.FromResult(preview.FindByName<Label>("EmailStatusLabel"));
        });
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(status.Text == AppResources.CouponEmailQueuedMsg ? "" : null)),
            "the mail was not queued");

        // The sink gets the actual message, so the test can check the recipient, the attachment
        // name built from the transaction number, and the PDF content type.
        var mail = await smtp.NextAsync();
        Assert.Contains("<klient@example.test>", mail.Recipients);
        Assert.Contains(CouponEmailSettings.AttachmentFileName(list.Sale.TransactionNumber), mail.Data);
        Assert.Contains("application/pdf", mail.Data);
    }

    [Fact]
    public async Task StatusFilter_ChosenInThePicker_SurvivesARefresh()
    {
        var list = await ListAsync();
        // The till's checkout marks its confirmed sale Fiscalized; another sale waits, Pending.
        list.Sale.Status = "Fiscalized";
        Assert.True(await list.Till.Db.UpdateTransactionAsync(list.Sale));
        await FiscalIssuanceTests.StoredSaleAsync(list.Till.Db);
        await _app.OnMainThread(async () => { await list.Vm.RefreshAsync(); return 0; });
        // The status options carry raw values from TransactionPresentationPolicy.Raw, so the
        // option is matched by Value.
        var fiscalized = TransactionPresentationPolicy.Raw("Fiscalized");
        var picker = await _app.OnMainThread(() =>
        {
            var p = list.Page.GetVisualTreeDescendants().OfType<Picker>().First();
            p.SelectedItem = list.Vm.StatusOptions.Single(o => o.Value == fiscalized);
            return Task.FromResult(p);
        });

        // This second refresh must keep SelectedStatus: the list then holds only the fiscalized
        // sale, and the picker still shows that option.
        await _app.OnMainThread(async () => { await list.Vm.RefreshAsync(); return 0; });

        Assert.Equal(fiscalized, list.Vm.SelectedStatus?.Value);
        Assert.Equal(list.Sale.Id, Assert.Single(list.Vm.Transactions).Id);
        Assert.Equal(fiscalized, ((FilterOption)picker.SelectedItem).Value);
    }

    /// <summary>A route's page made by the test, as the program's container would make it.</summary>
    private sealed class PageRoute(Func<Page> make) : RouteFactory
    {
        /// <summary>
        /// Both overloads ignore the service provider and call the test's factory, so each
        /// navigation gets a new page.
        /// </summary>
        public override Element GetOrCreate() => make();
        public override Element GetOrCreate(IServiceProvider services) => make();
    }
}
