using System.Reflection;
using CalneRel.Core.Connector;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Connector;
using CalneRel.Tests.Products;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// A sale at the till (SalesViewModel on its SalesPage): products found and put in the cart, checked
/// out by the signed-in cashier, fiscalised with the ATK stand-in, its snapshot sealed by
/// ReceiptSnapshotFactory, unless the connector owns sales; the printer is a device and is absent here.
/// </summary>
[Collection("Headless")]
public sealed class SalesCheckoutTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly AtkServer _atk = AtkServer.Start();

    private readonly HeadlessAppFixture _app;

    public SalesCheckoutTests(HeadlessAppFixture app) => _app = app;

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
            // All string arguments are joined by " | ", so a test can find a message in the title,
            // the body or a button.
            Shown.Add(string.Join(" | ", (args ?? Array.Empty<object?>()).OfType<string>()));
            var type = method!.ReturnType;
            // Confirmations answer false; anything else answers null.
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(Task<bool>)) return Task.FromResult(false);
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>No printer is attached to this machine, and the emblem gate refuses the coupon PDF.</summary>
    public class NoPrinter : DispatchProxy
    {
        /// <summary>
        /// Any other printer call throws, so unexpected printer use fails the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IThermalPrinterService.PrintReceiptAsync) => Task.FromResult(new PrintAttempt(PrintDelivery.Failed, "no printer")),
            nameof(IThermalPrinterService.RenderCouponPdfAsync) => Task.FromResult<byte[]?>(null),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    private async Task<(ConnectorTill Till, SalesViewModel Vm, RecordingAlerts Alerts)> TillAsync(bool connectorOwnsSales)
    {
        var till = await ConnectorTill.BuildAsync(_profile, _atk);
        // From here on the connector owns sales over HTTP.
        if (connectorOwnsSales) await till.ExternalManagedAsync("HTTP");
        await till.Db.CreateProductAsync(new Product { Name = "Kafe makiato", ProductCode = "KAF-01", Price = 2.5m, TaxRate = 18m, Unit = "cope", IsActive = true });
        var alerts = DispatchProxy.Create<IAlertService, RecordingAlerts>();
        var vm = new SalesViewModel(till.Db, till.Fiscal, DispatchProxy.Create<IThermalPrinterService, NoPrinter>(), till.Snapshots,
            alerts, SignedInUser.As("Cashier"), till.Channel);
        vm.SearchText = "Kafe";
        await vm.SearchAsync();
        // The same product is added twice, for a quantity of 2: 2 x 2.50 x 1.18 = 5.90.
        vm.AddToCart(vm.SearchResults.Single());
        vm.AddToCart(vm.SearchResults.Single());
        return (till, vm, (RecordingAlerts)(object)alerts);
    }

    [Fact]
    public async Task Checkout_StoresFiscalisesAndSealsTheSale_OfTheSignedInCashier()
    {
        var (till, vm, _) = await TillAsync(connectorOwnsSales: false);
        // The page's payment picker, re-parented as AppShell.AttachToastHost wraps a page for its toasts.
        await _app.OnMainThread(() =>
        {
            var page = new SalesPage(vm);
            _app.Window.Page = page;
            var content = page.Content;
            var wrap = new Grid();
            page.Content = wrap;
            wrap.Add(content);
            return Task.FromResult(0);
        });
        Assert.Equal("Cash", vm.PaymentMethod);

        Assert.Equal(5.9m, vm.Total);
        // 10.00 given against 5.90 leaves 4.10 change.
        vm.CashGiven = 10m;
        await vm.CheckoutAsync();

        Assert.Empty(vm.Cart);
        var coupon = Assert.Single(_atk.Coupons.Values);
        Assert.Equal(590L, coupon.TotalCents);
        var sale = (await till.Db.GetTransactionsByDateRangeAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1))).Single();
        Assert.Equal("Confirmed", sale.SubmissionState);
        Assert.Equal(coupon.TransactionId, sale.AtkTransactionId);
        Assert.Equal("Fiscalized", sale.Status);
        Assert.Equal("Cash", sale.PaymentMethod);
        Assert.Equal(4.1m, sale.ChangeReturned);
        // 1 is the user SignedInUser.As("Cashier") gave the view model.
        Assert.Equal(1, sale.UserId);
        Assert.False(string.IsNullOrEmpty(sale.ReceiptSnapshotJson));
    }

    [Fact]
    public async Task Checkout_WhileTheConnectorOwnsSales_IsRefused()
    {
        var (till, vm, alerts) = await TillAsync(connectorOwnsSales: true);

        await vm.CheckoutAsync();

        Assert.Empty(_atk.Coupons);
        // Nothing is stored either, not just nothing sent.
        Assert.Empty(await till.Db.GetTransactionsByDateRangeAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)));
        // The refusal is taken from the policy itself, so its code and message stay in step with
        // it.
        var refusal = SalesChannelPolicy.Decide(SalesChannelMode.ExternalManaged, SalesChannelOrigin.InternalPosSale);
        Assert.Equal("CONNECTOR_INTERNAL_POS_BLOCKED", refusal.Code);
        Assert.Contains(alerts.Shown, shown => shown.Contains(refusal.Message!));
    }
}
