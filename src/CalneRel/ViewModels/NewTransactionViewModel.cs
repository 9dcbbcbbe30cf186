using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;
using CalneRel.Services.Sales;

namespace CalneRel.ViewModels;

/// <summary>
/// One line of a manually entered transaction. UnitPrice is net, as on a cart line; typed
/// quantities recompute the line total.
/// </summary>
public sealed class NewTransactionLine : INotifyPropertyChanged
{
    private decimal _quantity;

    public Product Product { get; init; } = null!;
    public string ProductName => Product.Name ?? "";
    public decimal UnitPrice { get; init; }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            if (_quantity == value) return;
            _quantity = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalPrice)));
        }
    }

    public decimal TotalPrice => UnitPrice * Quantity;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Manual entry of a transaction: date, payment, customer, notes and lines picked from the
/// product list. Saving stores it with its lines and, unless it is a draft, has it fiscalised
/// (<see cref="IFiscalService.SubmitTransactionAsync"/>), its snapshot sealed and printed, as the
/// till does.
/// </summary>
public sealed class NewTransactionViewModel : INotifyPropertyChanged
{
    private readonly IDatabaseService _db;
    private readonly IFiscalService _fiscal;
    private readonly IThermalPrinterService _printer;
    private readonly IReceiptSnapshotFactory _snapshots;
    private readonly IAlertService _alerts;
    private readonly INavigationService _navigation;

    private DateTime _transactionDate = DateTime.Today;
    private TimeSpan _transactionTime = DateTime.Now.TimeOfDay;
    private string _selectedPaymentMethod = "Cash";
    private string _selectedStatus = "Pending";
    private string _notes = "";
    private string _customerName = "";
    private string _customerPhone = "";
    private string _customerEmail = "";
    private bool _isBusy;

    public NewTransactionViewModel(IDatabaseService db, IFiscalService fiscal, IThermalPrinterService printer,
        IReceiptSnapshotFactory snapshots, IAlertService alerts, INavigationService navigation)
    {
        _db = db;
        _fiscal = fiscal;
        _printer = printer;
        _snapshots = snapshots;
        _alerts = alerts;
        _navigation = navigation;
        TransactionNumber = "TXN" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        AddItemCommand = new Command(async () => await AddItemAsync());
        RemoveItemCommand = new Command<NewTransactionLine>(RemoveItem);
        SaveTransactionCommand = new Command(async () => await SaveAsync(SelectedStatus));
        SaveDraftCommand = new Command(async () => await SaveAsync("Draft"));
        CancelCommand = new Command(async () => await _navigation.NavigateBackAsync());
        TransactionItems.CollectionChanged += (_, _) => RaiseTotals();
    }

    public string TransactionNumber { get; }
    public ObservableCollection<NewTransactionLine> TransactionItems { get; } = new();
    public IReadOnlyList<string> PaymentMethods { get; } = new[] { "Cash", "Card", "Voucher", "Cheque" };
    // Only the statuses under which a coupon is still being composed (FiscalFreezePolicy).
    public IReadOnlyList<string> StatusOptions { get; } = new[] { "Pending", "Draft" };

    public DateTime TransactionDate { get => _transactionDate; set => Set(ref _transactionDate, value); }
    public TimeSpan TransactionTime { get => _transactionTime; set => Set(ref _transactionTime, value); }
    public string SelectedPaymentMethod { get => _selectedPaymentMethod; set => Set(ref _selectedPaymentMethod, value); }
    public string SelectedStatus { get => _selectedStatus; set => Set(ref _selectedStatus, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    public string CustomerName { get => _customerName; set => Set(ref _customerName, value); }
    public string CustomerPhone { get => _customerPhone; set => Set(ref _customerPhone, value); }
    public string CustomerEmail { get => _customerEmail; set => Set(ref _customerEmail, value); }
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) Raise(nameof(CanSaveTransaction)); } }

    public decimal SubTotal => Lines().Sum(l => l.TotalAmount);
    public decimal TaxAmount => Lines().Sum(l => l.TaxAmount);
    public decimal TotalAmount => SubTotal + TaxAmount;
    public bool HasTransactionItems => TransactionItems.Count > 0;
    public bool CanSaveTransaction => HasTransactionItems && !IsBusy;

    public ICommand AddItemCommand { get; }
    public ICommand RemoveItemCommand { get; }
    public ICommand SaveTransactionCommand { get; }
    public ICommand SaveDraftCommand { get; }
    public ICommand CancelCommand { get; }

    private List<CartItem> Cart() => TransactionItems
        .Select(l => new CartItem { Product = l.Product, Quantity = l.Quantity, UnitPrice = l.UnitPrice, TotalPrice = l.TotalPrice })
        .ToList();

    private List<TransactionItem> Lines() => PosTransactionItemMapper.MapLines(Cart(), DateTime.Now);

    private async Task AddItemAsync()
    {
        try
        {
            var products = await _db.GetProductsPageAsync(null, true, null, null, null, 50);
            var choice = await _alerts.ShowActionSheetAsync(AppResources.AddItem, AppResources.Cancel, null,
                products.Select(p => p.Name ?? "").ToArray());
            var product = products.FirstOrDefault(p => p.Name == choice);
            if (product is null) return;
            var line = TransactionItems.FirstOrDefault(l => l.Product.Id == product.Id);
            if (line is null)
            {
                // Products keep their VAT as a percentage (18.00); the lines work with the fraction.
                if (product.TaxRate >= 1m) product.TaxRate /= 100m;
                line = new NewTransactionLine { Product = product, UnitPrice = product.Price };
                line.PropertyChanged += (_, _) => RaiseTotals();
                TransactionItems.Add(line);
            }
            line.Quantity += 1m;
        }
        catch (Exception ex)
        {
            await _alerts.ShowErrorAsync(string.Format(AppResources.AddItemErrorFormat, ex.Message));
        }
    }

    private void RemoveItem(NewTransactionLine? line)
    {
        if (line is not null) TransactionItems.Remove(line);
    }

    private async Task SaveAsync(string status)
    {
        if (IsBusy) return;
        var draft = status == "Draft";
        if (!HasTransactionItems)
        {
            await _alerts.ShowWarningAsync(draft ? AppResources.CannotSaveDraftAddItemsMsg : AppResources.AddAtLeastOneItemMsg);
            return;
        }
        if (!draft && TotalAmount <= 0m) { await _alerts.ShowWarningAsync(AppResources.TransactionTotalPositiveMsg); return; }

        IsBusy = true;
        try
        {
            // New issuance needs a licence and a completed onboarding; nothing is stored otherwise.
            if (!draft)
            {
                if (await _fiscal.EvaluateIssuanceLicenseAsync("POS") is not null)
                {
                    await _alerts.ShowAlertAsync(AppResources.PosLicenseCheckoutTitle, AppResources.PosLicenseCheckoutBody);
                    return;
                }
                if (await _fiscal.EvaluateIssuanceConfigurationAsync("POS") is { } config)
                {
                    await _alerts.ShowWarningAsync(AppResources.PosNotOnboardedMsg + "\n" + config.Error);
                    return;
                }
            }

            var now = DateTime.Now;
            var cart = Cart();
            var items = PosTransactionItemMapper.MapLines(cart, now);
            var total = items.Sum(i => i.TotalAmount + i.TaxAmount);
            var transaction = new Transaction
            {
                TransactionNumber = TransactionNumber,
                TransactionDate = TransactionDate.Date + TransactionTime,
                CreatedDate = now,
                SubTotal = items.Sum(i => i.TotalAmount),
                TaxAmount = items.Sum(i => i.TaxAmount),
                TotalAmount = total,
                PaymentMethod = SelectedPaymentMethod,
                CashTendered = total,
                Status = draft ? "Draft" : "Pending",
                CustomerName = CustomerName ?? "",
                CustomerPhone = CustomerPhone ?? "",
                CustomerEmail = CustomerEmail ?? "",
                Notes = Notes ?? "",
                IssuanceChannel = "POS",
                ReceiptSnapshotJson = "",
                ReceiptSnapshotHash = ""
            };
            var stored = await _db.CreateTransactionWithItemsAsync(transaction, items);
            if (stored is null)
            {
                await _alerts.ShowErrorAsync(draft ? AppResources.SaveDraftFailedMsg : AppResources.SaveTransactionFailedMsg);
                return;
            }
            if (draft)
            {
                await _alerts.ShowSuccessAsync(string.Format(AppResources.DraftSavedMsgFormat, stored.TransactionNumber));
                await _navigation.NavigateBackAsync();
                return;
            }

            var response = await _fiscal.SubmitTransactionAsync(stored);
            var txn = response.ResultTransaction ?? stored;
            if (!response.CouponIssued)
            {
                await _alerts.ShowErrorAsync(response.Error ?? AppResources.PosFiscalFailedBanner);
                return;
            }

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

            await _alerts.ShowSuccessAsync(string.Format(AppResources.TransactionSavedMsgFormat, txn.TransactionNumber));
            await _navigation.NavigateBackAsync();
        }
        catch (Exception ex)
        {
            await _alerts.ShowErrorAsync(string.Format(draft ? AppResources.SaveDraftErrorFormat : AppResources.SaveTransactionErrorFormat, ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RaiseTotals()
    {
        Raise(nameof(SubTotal));
        Raise(nameof(TaxAmount));
        Raise(nameof(TotalAmount));
        Raise(nameof(HasTransactionItems));
        Raise(nameof(CanSaveTransaction));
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
