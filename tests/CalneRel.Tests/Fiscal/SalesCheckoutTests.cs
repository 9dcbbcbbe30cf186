using System.Reflection;
using CalneRel.Core;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// A sale at the till (SalesViewModel): products found and put in the cart, checked out, fiscalised
/// with the ATK stand-in, its snapshot sealed by ReceiptSnapshotFactory; the printer is a device
/// and is absent here.
/// </summary>
[Collection("Headless")]
public sealed class SalesCheckoutTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly AtkServer _atk = AtkServer.Start();

    public SalesCheckoutTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _atk.Dispose();
        _profile.Dispose();
    }

    /// <summary>Dialogs the page would show, recorded instead of shown.</summary>
    public class RecordingAlerts : DispatchProxy
    {
        public List<string> Shown { get; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Shown.Add(string.Join(" | ", (args ?? Array.Empty<object?>()).OfType<string>()));
            var type = method!.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(Task<bool>)) return Task.FromResult(false);
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>No printer is attached to this machine, and the emblem gate refuses the coupon PDF.</summary>
    public class NoPrinter : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IThermalPrinterService.PrintReceiptAsync) => Task.FromResult(new PrintAttempt(PrintDelivery.Failed, "no printer")),
            nameof(IThermalPrinterService.RenderCouponPdfAsync) => Task.FromResult<byte[]?>(null),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    [Fact]
    public async Task Checkout_StoresFiscalisesAndSealsTheSale()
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
        await db.CreateProductAsync(new Product { Name = "Kafe makiato", ProductCode = "KAF-01", Price = 2.5m, TaxRate = 18m, Unit = "cope", IsActive = true });
        var alerts = DispatchProxy.Create<IAlertService, RecordingAlerts>();
        var vm = new SalesViewModel(db, fiscal, DispatchProxy.Create<IThermalPrinterService, NoPrinter>(), snapshots, alerts);

        vm.SearchText = "Kafe";
        await vm.SearchAsync();
        vm.AddToCart(vm.SearchResults.Single());
        vm.AddToCart(vm.SearchResults.Single());
        Assert.Equal(5.9m, vm.Total);
        vm.CashGiven = 10m;
        await vm.CheckoutAsync();

        Assert.Empty(vm.Cart);
        var coupon = Assert.Single(_atk.Coupons.Values);
        Assert.Equal(590L, coupon.TotalCents);
        var sale = (await db.GetTransactionsByDateRangeAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1))).Single();
        Assert.Equal("Confirmed", sale.SubmissionState);
        Assert.Equal(coupon.TransactionId, sale.AtkTransactionId);
        Assert.Equal("Fiscalized", sale.Status);
        Assert.Equal(4.1m, sale.ChangeReturned);
        Assert.False(string.IsNullOrEmpty(sale.ReceiptSnapshotJson));
    }
}
