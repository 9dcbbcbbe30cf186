using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Connector;
using CalneRel.Services.Printing;
using CalneRel.Services.Sales;

namespace CalneRel.ViewModels;

/// <summary>
/// The point of sale: product search, the cart, payment and checkout. Checkout stores the sale and
/// its lines, has it fiscalised (<see cref="IFiscalService.SubmitTransactionAsync"/>), seals its
/// snapshot and prints it, as the ERP file path does.
/// </summary>
public sealed class SalesViewModel : INotifyPropertyChanged
{
    private readonly IDatabaseService _db;
    private readonly IFiscalService _fiscal;
    private readonly IThermalPrinterService _printer;
    private readonly IReceiptSnapshotFactory _snapshots;
    private readonly IAlertService _alerts;
    private readonly IAuthenticationService _auth;
    private readonly ISalesChannelService _salesChannel;

    private string _searchText = "";
    private string _paymentMethod = "Cash";
    private decimal _cashGiven;
    private bool _isBusy;
    private string _statusMessage = "";

    public SalesViewModel(IDatabaseService db, IFiscalService fiscal, IThermalPrinterService printer,
        IReceiptSnapshotFactory snapshots, IAlertService alerts, IAuthenticationService auth, ISalesChannelService salesChannel)
    {
        _db = db;
        _fiscal = fiscal;
        _printer = printer;
        _snapshots = snapshots;
        _alerts = alerts;
        _auth = auth;
        _salesChannel = salesChannel;
        SearchCommand = new Command(async () => await SearchAsync());
        AddToCartCommand = new Command<Product>(AddToCart);
        RemoveFromCartCommand = new Command<CartItem>(RemoveFromCart);
        ClearCartCommand = new Command(ClearCart);
        CheckoutCommand = new Command(async () => await CheckoutAsync(), () => !IsBusy);
    }

    public ObservableCollection<Product> SearchResults { get; } = new();
    public ObservableCollection<CartItem> Cart { get; } = new();
    public IReadOnlyList<string> PaymentMethods { get; } = new[] { "Cash", "Card", "Voucher", "Cheque" };

    public string SearchText { get => _searchText; set => Set(ref _searchText, value); }
    /// <summary>The page's Picker writes null back when AppShell.AttachToastHost re-parents it; the choice stays.</summary>
    public string PaymentMethod { get => _paymentMethod; set { if (value is not null && Set(ref _paymentMethod, value)) Raise(nameof(Change)); } }
    public decimal CashGiven { get => _cashGiven; set { if (Set(ref _cashGiven, value)) Raise(nameof(Change)); } }
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) ((Command)CheckoutCommand).ChangeCanExecute(); } }
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

    public decimal Total => Lines().Sum(l => l.TotalAmount + l.TaxAmount);
    public decimal TaxTotal => Lines().Sum(l => l.TaxAmount);
    public decimal Change => PaymentMethod == "Cash" ? PosPaymentPolicy.Change(CashGiven, Total) : 0m;

    public ICommand SearchCommand { get; }
    public ICommand AddToCartCommand { get; }
    public ICommand RemoveFromCartCommand { get; }
    public ICommand ClearCartCommand { get; }
    public ICommand CheckoutCommand { get; }

    private List<TransactionItem> Lines() => PosTransactionItemMapper.MapLines(Cart, DateTime.Now);

    public async Task SearchAsync()
    {
        SearchResults.Clear();
        if (string.IsNullOrWhiteSpace(SearchText)) return;
        foreach (var product in await _db.SearchProductsDropdownAsync(SearchText.Trim(), 25))
            SearchResults.Add(product);
        StatusMessage = SearchResults.Count == 0 ? AppResources.PosNoSearchResults : "";
    }

    public void AddToCart(Product? product)
    {
        if (product is null) return;
        var line = Cart.FirstOrDefault(c => c.Product.Id == product.Id);
        if (line is null)
        {
            // Products keep their VAT as a percentage (18.00); the cart works with the fraction.
            if (product.TaxRate >= 1m) product.TaxRate /= 100m;
            line = new CartItem { Product = product, UnitPrice = product.Price };
            Cart.Add(line);
        }
        line.Quantity += 1m;
        line.TotalPrice = line.UnitPrice * line.Quantity;
        RaiseTotals();
    }

    private void RemoveFromCart(CartItem? line)
    {
        if (line is null) return;
        Cart.Remove(line);
        RaiseTotals();
    }

    private void ClearCart()
    {
        Cart.Clear();
        CashGiven = 0m;
        RaiseTotals();
    }

    public async Task CheckoutAsync()
    {
        if (IsBusy) return;
        if (Cart.Count == 0) { await _alerts.ShowWarningAsync(AppResources.PosCartEmptyHint); return; }
        if (Total <= 0m) { await _alerts.ShowWarningAsync(AppResources.PosZeroTotalMsg); return; }
        if (PaymentMethod == "Cash" && CashGiven > 0m && CashGiven < Total)
        {
            await _alerts.ShowWarningAsync(AppResources.PosInsufficientCashMsg);
            return;
        }

        IsBusy = true;
        try
        {
            // New issuance needs the sales channel, a licence and a completed onboarding; nothing is
            // stored otherwise.
            var channel = await _salesChannel.DecideAsync(SalesChannelOrigin.InternalPosSale);
            if (!channel.Allowed)
            {
                await _alerts.ShowErrorAsync(channel.Message ?? channel.Code!);
                return;
            }
            var licence = await _fiscal.EvaluateIssuanceLicenseAsync("POS");
            if (licence is not null)
            {
                await _alerts.ShowAlertAsync(AppResources.PosLicenseCheckoutTitle, AppResources.PosLicenseCheckoutBody);
                return;
            }
            if (await _fiscal.EvaluateIssuanceConfigurationAsync("POS") is { } config)
            {
                await _alerts.ShowWarningAsync(AppResources.PosNotOnboardedMsg + "\n" + config.Error);
                return;
            }

            var cashier = await _auth.GetCurrentUserAsync();
            var now = DateTime.Now;
            var cart = Cart.ToList();
            var items = PosTransactionItemMapper.MapLines(cart, now);
            var total = items.Sum(i => i.TotalAmount + i.TaxAmount);
            var sale = new Transaction
            {
                TransactionNumber = "POS" + now.ToString("yyyyMMddHHmmssfff"),
                TransactionDate = now,
                CreatedDate = now,
                SubTotal = items.Sum(i => i.TotalAmount),
                TaxAmount = items.Sum(i => i.TaxAmount),
                TotalAmount = total,
                PaymentMethod = PaymentMethod,
                CashTendered = PaymentMethod == "Cash" && CashGiven > 0m ? CashGiven : total,
                ChangeReturned = PaymentMethod == "Cash" ? PosPaymentPolicy.Change(CashGiven, total) : 0m,
                Status = "Pending",
                UserId = cashier?.Id ?? 0,
                IssuanceChannel = "POS",
                ReceiptSnapshotJson = "",
                ReceiptSnapshotHash = ""
            };
            var stored = await _db.CreateTransactionWithItemsAsync(sale, items);
            if (stored is null)
            {
                await _alerts.ShowErrorAsync(AppResources.PosFiscalFailedBanner);
                return;
            }

            var response = await _fiscal.SubmitTransactionAsync(stored);
            var txn = response.ResultTransaction ?? stored;
            if (!response.CouponIssued)
            {
                await _alerts.ShowErrorAsync(response.Error ?? AppResources.PosFiscalFailedBanner);
                return;
            }
            StatusMessage = response.Success ? "" : response.IsNetworkFailure ? AppResources.PosOfflineBanner
                : response.TransportOutcome == Core.Fiscal.FiscalTransportOutcome.Rejected ? AppResources.PosFiscalRejectedBanner
                : AppResources.PosAtkUnavailableBanner;

            var storedItems = await _db.GetTransactionItemsAsync(txn.Id);
            await _snapshots.CaptureAsync(txn, storedItems, PosGrossPriceCapture.FromCart(cart), Core.Fiscal.Document.FiscalDocumentKind.Sale);
            // The sealed snapshot is on the stored row; the status goes on top of it.
            txn = await _db.GetTransactionByIdAsync(txn.Id) ?? txn;
            txn.Status = response.Success ? "Fiscalized" : response.IsNetworkFailure ? "Printed" : "Failed";
            var printed = false;
            try { printed = (await _printer.PrintReceiptAsync(txn, cart)).Printed; } catch (Exception) { }
            if (response.Success && printed) txn.Status = "Completed";
            txn.ModifiedDate = DateTime.Now;
            await _db.UpdateTransactionAsync(txn);
            if (!printed)
                await _alerts.ShowWarningAsync(AppResources.PosPrinterOfflineTitle);

            ClearCart();
        }
        catch (Exception ex)
        {
            await _alerts.ShowErrorAsync(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RaiseTotals()
    {
        Raise(nameof(Total));
        Raise(nameof(TaxTotal));
        Raise(nameof(Change));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
