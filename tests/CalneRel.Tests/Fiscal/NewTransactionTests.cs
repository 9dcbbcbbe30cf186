using System.Reflection;
using CalneRel.Core;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// A transaction entered by hand (NewTransactionViewModel): a product picked from the product list,
/// its quantity typed, saved, fiscalised by FiscalService with the ATK stand-in and sealed.
/// </summary>
[Collection("Headless")]
public sealed class NewTransactionTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly AtkServer _atk = AtkServer.Start();

    public NewTransactionTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _atk.Dispose();
        _profile.Dispose();
    }

    /// <summary>Dialogs recorded; the product picker answers <see cref="Pick"/>.</summary>
    public class PickingAlerts : SalesCheckoutTests.RecordingAlerts
    {
        public string? Pick { get; set; }

        /// <summary>
        /// The action sheet is the product picker and answers Pick; every other dialog is recorded
        /// by the base class.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(IAlertService.ShowActionSheetAsync) ? Task.FromResult(Pick) : base.Invoke(method, args);
    }

    /// <summary>Counts the page's steps back.</summary>
    public class CountingNavigation : DispatchProxy
    {
        public int Back { get; private set; }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call returns a completed task; only the steps back are counted.
            if (method!.Name == nameof(INavigationService.NavigateBackAsync)) Back++;
            return Task.CompletedTask;
        }
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 300 times, 50 ms apart, about 15 seconds. The final assert turns a timeout
        // into a test failure.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task EnteredTransaction_IsStoredFiscalisedAndSealed()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, _profile.Keys);
        Assert.True((await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42
        })).Success);
        var fiscal = new FiscalService(http, certs, db, prefs, new TillDoubles.Clock(), new TillDoubles.Offline(),
            new FiscalTransmissionLedger(db, _profile.Keys), new TillDoubles.Binding(), new TillDoubles.Licence(block: false), null,
            () => null, null, new CalneRel.Core.Updates.UpdateMaintenanceGate());
        var snapshots = new ReceiptSnapshotFactory(prefs, db, fiscal, new CouponAssetStore(ProfilePaths.DataDirectory));
        // The product's TaxRate is a percentage (18), while transaction lines carry a fraction
        // (0.18).
        await db.CreateProductAsync(new Product { Name = "Uje", ProductCode = "UJ-02", Price = 1m, TaxRate = 18m, Unit = "cope", IsActive = true });
        var alerts = DispatchProxy.Create<IAlertService, PickingAlerts>();
        var navigation = DispatchProxy.Create<INavigationService, CountingNavigation>();
        var vm = new NewTransactionViewModel(db, fiscal, DispatchProxy.Create<IThermalPrinterService, SalesCheckoutTests.NoPrinter>(),
            snapshots, alerts, navigation);

        ((PickingAlerts)(object)alerts).Pick = "Uje";
        // The command runs asynchronously, so the test waits for the line to appear.
        vm.AddItemCommand.Execute(null);
        await Until(() => vm.HasTransactionItems);
        vm.TransactionItems.Single().Quantity = 3m;
        // 3 x 1.00 net plus 18% VAT = 3.54.
        Assert.Equal(3.54m, vm.TotalAmount);
        vm.CustomerName = "Arben Krasniqi";
        vm.SaveTransactionCommand.Execute(null);
        // Saving ends with one step back, so the test waits for that before checking what was
        // stored.
        await Until(() => ((CountingNavigation)(object)navigation).Back == 1);

        var coupon = Assert.Single(_atk.Coupons.Values);
        // 3.54 in cents.
        Assert.Equal(354L, coupon.TotalCents);
        var stored = (await db.GetTransactionsByDateRangeAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1))).Single();
        Assert.Equal(vm.TransactionNumber, stored.TransactionNumber);
        Assert.Equal("Arben Krasniqi", stored.CustomerName);
        Assert.Equal("Confirmed", stored.SubmissionState);
        Assert.Equal(coupon.TransactionId, stored.AtkTransactionId);
        Assert.Equal("Fiscalized", stored.Status);
        Assert.False(string.IsNullOrEmpty(stored.ReceiptSnapshotJson));
        Assert.Equal(3m, Assert.Single(await db.GetTransactionItemsAsync(stored.Id)).Quantity);
    }
}
