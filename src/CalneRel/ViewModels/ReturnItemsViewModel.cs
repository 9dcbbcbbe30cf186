/*
 * Drives a partial-return screen, with one ReturnLineViewModel per sold line tracking how much to
 * give back, clamped to what is still returnable, and calling back on every change.
 * ReturnItemsViewModel loads the original transaction and spreads its receipt discount over the
 * lines, so each refund follows what was paid. It recomputes totals whenever a line changes. The
 * refund split stays a single Cash line until the clerk edits it. Confirming checks permission and
 * sends the selections and split to the fiscal service, retrying once with a manager override if
 * offered, then prints or saves the coupon and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using CalneRel.Core;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Sales;

namespace CalneRel.ViewModels;

/// <summary>
/// One sold line on the return screen; it holds the quantity chosen for this return and derives its
/// refund value from the line's paid gross.
/// </summary>
public class ReturnLineViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Always within 0 to Returnable, because the ReturnQuantity setter clamps before storing.
    /// </summary>
    private decimal _returnQuantity;
    // Live editor text so the entry is bindable; Format() keeps it in step with the quantity.
    private string _returnQuantityText = "0";
    /// <summary>
    /// True only while the text setter pushes its parsed value into ReturnQuantity, so
    /// SyncQuantityText leaves the user's half-typed text alone.
    /// </summary>
    private bool _typing;

    public int TransactionItemId { get; init; }
    public string ProductName { get; init; } = "";
    public string Unit { get; init; } = "";
    public decimal UnitPrice { get; init; }
    // Sold line gross including VAT after discounts — the paid basis for proportional refunds.
    public decimal PaidLineGross { get; init; }
    public decimal SoldQuantity { get; init; }
    public decimal AlreadyReturned { get; init; }

    /// <summary>
    /// Example: sold 3, already returned 1 gives 2; if more were recorded as returned than sold,
    /// the result stays at 0 rather than going negative.
    /// </summary>
    public decimal Returnable => Math.Max(0m, SoldQuantity - AlreadyReturned);
    public bool CanReturn => Returnable > 0m;

    public decimal ReturnQuantity
    {
        get => _returnQuantity;
        set
        {
            // Example: with Returnable 2, setting 5 stores 2 and setting -1 stores 0.
            var clamped = value < 0m ? 0m : value > Returnable ? Returnable : value;
            if (SetProperty(ref _returnQuantity, clamped))
            {
                OnPropertyChanged(nameof(LineReturnTotal));
                OnPropertyChanged(nameof(HasReturn));
                // Fires only when the stored quantity actually changed; the parent uses it to
                // recompute totals.
                Changed?.Invoke();
            }
            // Re-sync a clamped/garbage entry; only wipe to "0" if the user
            // isn't mid-typing (would reset their caret while typing "1.5").
            SyncQuantityText();
        }
    }

    // Raw quantity as typed; an unparsable entry counts as zero.
    public string ReturnQuantityText
    {
        get => _returnQuantityText;
        set
        {
            // Stops a write-back of the same text from re-parsing and re-setting the quantity.
            if (_returnQuantityText == value) return;
            // A null entry becomes empty text, which then fails to parse and counts as zero.
            _returnQuantityText = value ?? "";
            OnPropertyChanged(nameof(ReturnQuantityText));
            var ok = ReturnQuantityInput.TryParseRaw(_returnQuantityText, out var dSig);
            var d = ok ? ReturnQuantityInput.Clamp(dSig, Returnable) : 0m;
            _typing = true;
            try { ReturnQuantity = d; }
            finally { _typing = false; }
            // Example: if the typed value parses but Clamp returns something different, the field
            // is rewritten to the formatted stored quantity even though the user is typing.
            if (ok && dSig != d) SyncQuantityText(force: true);
        }
    }

    // Keep the typed text in step with the numeric qty when a command changes it.
    // `force` corrects a valid-but-clamped entry (typing past the cap) rather than
    // leaving the field showing more than will be returned.
    private void SyncQuantityText(bool force = false)
    {
        if (_typing && !force) return;
        var s = ReturnQuantityInput.Format(_returnQuantity);
        if (_returnQuantityText == s) return;
        _returnQuantityText = s;
        OnPropertyChanged(nameof(ReturnQuantityText));
    }

    /// <summary>
    /// Both use the paid line gross and sold quantity. The already-returned total covers
    /// AlreadyReturned units starting from 0, while the line total passes AlreadyReturned as the
    /// starting point for this ReturnQuantity.
    /// </summary>
    public decimal AlreadyReturnedTotal => FiscalMath.ProportionalRefundGross(PaidLineGross, SoldQuantity, 0m, AlreadyReturned);
    public decimal LineReturnTotal => FiscalMath.ProportionalRefundGross(PaidLineGross, SoldQuantity, AlreadyReturned, ReturnQuantity);
    public bool HasReturn => ReturnQuantity > 0m;

    public ICommand IncrementCommand { get; }
    public ICommand DecrementCommand { get; }

    public ReturnLineViewModel()
    {
        // Steps are whole units, but the setter clamps, so with Returnable 2.5 and a quantity of
        // 2, Increment gives 2.5.
        IncrementCommand = new Command(
            () => ReturnQuantity += 1,
            () => ReturnQuantity < Returnable);
        DecrementCommand = new Command(
            () => ReturnQuantity -= 1,
            () => ReturnQuantity > 0m);
    }

    /// <summary>
    /// Assigned by the parent view-model after construction; null means nobody is told of quantity
    /// changes.
    /// </summary>
    public Action? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = "") => PropertyChanged?.Invoke(this, new(n));

    // Refresh enabled state when the quantity moves.
    private bool SetProperty<T>(ref T store, T value, [CallerMemberName] string n = "")
    {
        if (EqualityComparer<T>.Default.Equals(store, value)) return false;
        store = value;
        OnPropertyChanged(n);
        (IncrementCommand as Command)?.ChangeCanExecute();
        (DecrementCommand as Command)?.ChangeCanExecute();
        return true;
    }
}

/// <summary>
/// View-model for the partial-return flow: line selection, totals, the refund split and the
/// fiscal return call.
/// </summary>
public class ReturnItemsViewModel : INotifyPropertyChanged
{
    private readonly IFiscalService _fiscalService;
    private readonly IDatabaseService _databaseService;
    private readonly IThermalPrinterService _thermalPrinter;
    private readonly INavigationService _navigationService;
    private readonly IAlertService _alertService;
    private readonly IAuthenticationService _authService;

    /// <summary>
    /// Null until LoadAsync finds the transaction; ConfirmAsync returns at once while it is null.
    /// </summary>
    private Transaction? _original;
    // Mixed refund split — default = whole refund in Cash; the clerk can split.
    public ObservableCollection<PaymentLine> RefundPayments { get; } = new();
    /// <summary>
    /// Candidate methods handed to the refund policy when the clerk adds or splits a refund line.
    /// </summary>
    public ObservableCollection<string> PaymentMethods { get; } =
        new() { "Cash", "Card", "Cheque", "Voucher", "Other" };
    /// <summary>
    /// While true, every recompute replaces the refund list with one Cash line for the whole
    /// TotalReturn; editing a line or adding a split turns it off for the rest of the page's life.
    /// </summary>
    private bool _refundAuto = true; // recompute on total changes
    /// <summary>
    /// Set while the refund list is rebuilt in code, so OnRefundLineChanged does not treat the
    /// rebuild as a clerk edit.
    /// </summary>
    private bool _syncingRefund;

    public ObservableCollection<ReturnLineViewModel> Lines { get; } = new();

    private string _originalNumber = "";
    public string OriginalNumber { get => _originalNumber; set => SetProperty(ref _originalNumber, value); }

    private string _reason = "";
    public string Reason { get => _reason; set => SetProperty(ref _reason, value); }

    private decimal _totalReturn;
    public decimal TotalReturn
    {
        get => _totalReturn;
        private set
        {
            // The refund editor's visibility and whether confirm is allowed both depend on the
            // total, so they are re-announced only when it changes.
            if (SetProperty(ref _totalReturn, value))
            {
                OnPropertyChanged(nameof(ShowRefundEditor));
                (ConfirmCommand as Command)?.ChangeCanExecute();
            }
        }
    }
    private decimal _totalRemaining;
    public decimal TotalRemaining { get => _totalRemaining; private set => SetProperty(ref _totalRemaining, value); }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            (ConfirmCommand as Command)?.ChangeCanExecute();
            (BackCommand as Command)?.ChangeCanExecute();
        }
    }

    // False when every line is already fully returned, so the page can show an
    // empty state instead of a dead checklist and a disabled confirm.
    private bool _hasReturnableItems;
    public bool HasReturnableItems { get => _hasReturnableItems; set => SetProperty(ref _hasReturnableItems, value); }

    public ICommand ConfirmCommand { get; }
    public ICommand AddRefundLineCommand { get; }
    public ICommand RemoveRefundLineCommand { get; }
    public ICommand BackCommand { get; }

    public ReturnItemsViewModel(IFiscalService fiscalService, IDatabaseService databaseService, IThermalPrinterService thermalPrinter, INavigationService navigationService, IAlertService alertService, IAuthenticationService authService)
    {
        _fiscalService = fiscalService;
        _databaseService = databaseService;
        _thermalPrinter = thermalPrinter;
        _navigationService = navigationService;
        _alertService = alertService;
        _authService = authService;
        // Confirm needs a positive total, a valid refund split and no call in flight.
        ConfirmCommand = new Command(async () => await ConfirmAsync(), () => !IsBusy && TotalReturn > 0m && IsRefundValid);
        AddRefundLineCommand = new Command(AddRefundLine, () => CanAddRefundLine);
        // No can-execute check; a null parameter is ignored by RemoveRefundLine.
        RemoveRefundLineCommand = new Command<PaymentLine>(RemoveRefundLine);
        BackCommand = new Command(async () => await _navigationService.NavigateBackAsync(), () => !IsBusy);
    }

    // ----- mixed refund split (Core policy) -----
    public decimal RefundPaid => RefundPayments.Sum(p => p.Amount);
    /// <summary>
    /// Remaining and overpay come from the shared sales payment policy, comparing the refund total
    /// with the amounts entered per line.
    /// </summary>
    public decimal RefundRemaining => CalneRel.Services.Sales.PosPaymentPolicy.Remaining(TotalReturn, RefundPayments.Select(p => p.Amount));
    public decimal RefundOverpay => CalneRel.Services.Sales.PosPaymentPolicy.Overpay(TotalReturn, RefundPayments.Select(p => p.Amount));
    public bool HasRefundRemaining => RefundRemaining > 0m;
    public bool HasRefundOverpay => RefundOverpay > 0m;
    public bool IsRefundSplit => RefundPayments.Count >= 2;
    public bool IsRefundValid => CalneRel.Core.Printing.RefundPaymentPolicy.IsValid(TotalReturn, RefundPayments.Select(p => p.Amount).ToList());
    public bool CanAddRefundLine => CalneRel.Core.Printing.RefundPaymentPolicy.CanAddOrSplitRefund(RefundPayments.Select(p => (p.Method, p.Amount)).ToList(), TotalReturn);
    public bool ShowRefundEditor => TotalReturn > 0m;

    private void AddRefundLine()
    {
        var lines = RefundPayments.Select(p => (p.Method, p.Amount)).ToList();
        var next = CalneRel.Core.Printing.RefundPaymentPolicy.AddOrSplitRefund(lines, TotalReturn, PaymentMethods.ToList());
        // The policy returning no more lines than before means nothing could be added or split, so
        // the list is left untouched.
        if (next.Count <= lines.Count) return;
        // A manual split ends auto mode, so later total changes no longer overwrite the clerk's
        // lines.
        _refundAuto = false; _syncingRefund = true;
        foreach (var l in RefundPayments) l.PropertyChanged -= OnRefundLineChanged;
        RefundPayments.Clear();
        foreach (var (method, amount) in next) { var ln = new PaymentLine { Method = method, Amount = amount }; ln.PropertyChanged += OnRefundLineChanged; RefundPayments.Add(ln); }
        _syncingRefund = false; RecomputeRefund();
    }
    /// <summary>
    /// Removing a line does not switch auto mode back on; the remaining lines keep their amounts.
    /// </summary>
    private void RemoveRefundLine(PaymentLine? line)
    {
        if (line is null) return;
        line.PropertyChanged -= OnRefundLineChanged;
        RefundPayments.Remove(line);
        RecomputeRefund();
    }
    /// <summary>
    /// Any edit to a refund line that does not come from a code rebuild counts as the clerk taking
    /// over the split.
    /// </summary>
    private void OnRefundLineChanged(object? sender, PropertyChangedEventArgs e) { if (_syncingRefund) return; _refundAuto = false; RecomputeRefund(); }
    /// <summary>
    /// Called on every recompute; in auto mode it first resets the split to one Cash line for the
    /// new total, then always refreshes the refund-derived properties.
    /// </summary>
    private void SyncDefaultRefund()
    {
        if (_refundAuto)
        {
            _syncingRefund = true;
            foreach (var l in RefundPayments) l.PropertyChanged -= OnRefundLineChanged;
            RefundPayments.Clear();
            var def = new PaymentLine { Method = "Cash", Amount = TotalReturn }; def.PropertyChanged += OnRefundLineChanged; RefundPayments.Add(def);
            _syncingRefund = false;
        }
        RecomputeRefund();
    }
    /// <summary>
    /// The refund properties are computed getters, so each one must be announced by hand, and the
    /// commands re-queried, after any change to the lines or the total.
    /// </summary>
    private void RecomputeRefund()
    {
        OnPropertyChanged(nameof(RefundPaid)); OnPropertyChanged(nameof(RefundRemaining));
        OnPropertyChanged(nameof(RefundOverpay)); OnPropertyChanged(nameof(HasRefundRemaining));
        OnPropertyChanged(nameof(HasRefundOverpay)); OnPropertyChanged(nameof(IsRefundSplit));
        OnPropertyChanged(nameof(IsRefundValid));
        OnPropertyChanged(nameof(CanAddRefundLine));
        (ConfirmCommand as Command)?.ChangeCanExecute();
        (AddRefundLineCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>Loads the original transaction and builds the selectable line list.</summary>
    public async Task LoadAsync(int transactionId)
    {
        try
        {
            _original = await _databaseService.GetTransactionByIdAsync(transactionId);
            // An unknown id leaves the page empty: no lines, no number and no totals.
            if (_original == null) return;

            OriginalNumber = _original.TransactionNumber;

            var items = await _databaseService.GetTransactionItemsAsync(transactionId);

            // Spread the whole-receipt discount over the lines so each line's
            // refund basis is what was actually paid for it.
            var alloc = CouponMath.Allocate(
                items.Select(it => new CouponTaxLine(
                    CouponMath.TaxCode(it.TaxRateCode, it.TaxRate),
                    it.TotalAmount, it.TaxAmount, it.LineTotalGross, it.DiscountGross, it.Id)).ToList(),
                _original.DiscountAmount);
            Lines.Clear();
            foreach (var (item, index) in items.Select((item, index) => (item, index)))
            {
                // The allocated gross is divided by 100 to get money, and it is read by position,
                // so the allocation's lines must line up with the items in order.
                var paidLine = alloc.Lines[index].Gross / 100m;
                // Example: a paid gross of 10.00 over quantity 3 gives a unit price of 3.3333; a
                // zero quantity keeps the whole paid gross as the unit price.
                var unit = item.Quantity > 0m ? Math.Round(paidLine / item.Quantity, 4, MidpointRounding.AwayFromZero) : paidLine;
                var vm = new ReturnLineViewModel
                {
                    TransactionItemId = item.Id,
                    ProductName = item.ProductName,
                    Unit = item.Unit,
                    UnitPrice = unit,
                    PaidLineGross = paidLine,
                    SoldQuantity = item.Quantity,
                    AlreadyReturned = item.ReturnedQuantity
                };
                // Every quantity change on a line reruns the page totals.
                vm.Changed = Recompute;
                Lines.Add(vm);
            }
            // Computed once at load, from whether any line has quantity left to return.
            HasReturnableItems = Lines.Any(l => l.CanReturn);
            Recompute();
        }
        catch (Exception)
        {
        }
    }

    private void Recompute()
    {
        // Sum the proportional refund of each selected line.
        TotalReturn = Lines.Sum(l => l.LineReturnTotal);
        // Already-returned value uses the same proportional split as the current return, so the
        // two add up on the same basis.
        var totalReturned = Lines.Sum(l => l.AlreadyReturnedTotal);
        var originalTotal = _original?.TotalAmount ?? Lines.Sum(l => l.SoldQuantity * l.UnitPrice);
        // Example: original 100, already returned 20, this return 30 gives 50 remaining. Without a
        // loaded transaction, the original total falls back to sold quantity times unit price.
        TotalRemaining = originalTotal - totalReturned - TotalReturn;
        // Runs last, so the default Cash refund line picks up the new TotalReturn.
        SyncDefaultRefund();
    }

    private async Task ConfirmAsync()
    {
        if (_original is null || IsBusy) return;
        IsBusy = true;

        // Block accounts without return permission up front.
        User? reviewUser;
        // A failure to fetch the user is treated as no user, and the role policy then decides.
        try { reviewUser = await _authService.GetCurrentUserAsync(); } catch (Exception) { reviewUser = null; }
        if (!RolePolicy.CanReturnCoupons(reviewUser))
        {
            IsBusy = false;
            await _alertService.ShowWarningAsync(AppResources.NoPermissionMsg);
            return;
        }

        // Only lines with a positive quantity are sent, each identified by the original
        // transaction item id.
        var selections = Lines.Where(l => l.ReturnQuantity > 0m)
            .Select(l => new CalneRel.Models.Fiscal.ReturnItemSelection
            {
                TransactionItemId = l.TransactionItemId,
                Quantity = l.ReturnQuantity
            }).ToList();

        if (selections.Count == 0)
        {
            IsBusy = false;
            await _alertService.ShowWarningAsync(AppResources.NoItemsSelectedMsg);
            return;
        }

        IsBusy = true;
        try
        {
            // The refund split goes to the fiscal service as entered, method and amount per line.
            var refundLines = RefundPayments.Select(p => (p.Method, p.Amount)).ToList();
            var res = await _fiscalService.ReturnTransactionAsync(_original, selections, Reason.Trim(), refundLines: refundLines);
            // The server refused the correction but offers a manager override:
            // collect it and retry.
            if (!res.CouponIssued && res.OwnershipOverrideOffered)
            {
                IsBusy = false;
                await _alertService.ShowWarningAsync(res.Error);
                // The override prompt gets the coupon id text when it is already canonical;
                // otherwise the id is rebuilt from the stored number, or an empty string if that
                // yields nothing.
                var over = await CorrectionOverridePrompt.CollectAsync(_alertService, _authService, _original, reviewUser,
                    CalneRel.Core.Fiscal.CouponIdentityNumber.IsCanonical(_original.AtkCouponIdText)
                        ? _original.AtkCouponIdText : CalneRel.Core.Fiscal.CouponIdentityNumber.FromStoredLong(_original.AtkCouponId) ?? "");
                // Cancelling the override ends the flow with the page usable again, since busy was
                // cleared before the prompt.
                if (over == null) return;
                IsBusy = true;
                res = await _fiscalService.ReturnTransactionAsync(_original, selections, Reason.Trim(),
                    refundLines: refundLines, legacyOverride: over);
            }
            if (res.CouponIssued)
            {
                // The coupon is printed or saved before navigating back, and any failure there is
                // swallowed so the return still completes on screen.
                try { if (res.ResultTransaction != null) { var coupon = res.ResultTransaction; var cart = await BuildCartFromTransactionAsync(res.ResultTransaction); await IssueCouponArtifactAsync(coupon, cart); } } catch (Exception) { }
                await _navigationService.NavigateBackAsync();
                // Once a coupon is issued, the message shows whether it fully succeeded, needs
                // reconciliation or was issued offline.
                if (res.Success)
                    await _alertService.ShowToastAsync(AppResources.ReturnDoneMsg, 3000);
                else if (res.RequiresReconciliation)
                    await _alertService.ShowWarningAsync(AppResources.CorrectionIssuedNeedsReviewMsg);
                else
                    await _alertService.ShowWarningAsync(AppResources.CorrectionIssuedOfflineMsg);
            }
            else
            {
                IsBusy = false;
                await _alertService.ShowErrorAsync(string.Format(AppResources.ReturnFailedFormat, res.Error));
            }
        }
        catch (Exception ex)
        {
            IsBusy = false;
            await _alertService.ShowErrorAsync(string.Format(AppResources.ReturnFailedFormat, ex.Message));
        }
    }

    /// <summary>
    /// Rebuilds cart items from the stored lines of the result transaction, so the printer and PDF
    /// renderer get the same input as for a sale.
    /// </summary>
    private async Task<List<CartItem>> BuildCartFromTransactionAsync(Transaction transaction)
    {
        var items = await _databaseService.GetTransactionItemsAsync(transaction.Id);
        var list = new List<CartItem>();
        foreach (var it in items)
        {
            // The tax rate comes from the ratio of tax to total when the total is non-zero;
            // otherwise a stored rate of 1 or more is read as a percentage. Example: a stored 20
            // becomes 0.20, while a stored 0.2 is kept as is.
            var effective = it.TotalAmount != 0m ? Math.Abs(it.TaxAmount / it.TotalAmount)
                : it.TaxRate >= 1m ? it.TaxRate / 100m : it.TaxRate;
            list.Add(new CartItem
            {
                Product = new Models.Database.Product
                {
                    Id = it.ProductId,
                    ProductCode = it.ProductCode,
                    Name = it.ProductName,
                    Price = it.UnitPrice,
                    Unit = it.Unit,
                    TaxRate = effective,
                    TaxRateCode = it.TaxRateCode
                },
                Quantity = it.Quantity,
                UnitPrice = it.UnitPrice,
                TotalPrice = it.TotalAmount
            });
        }
        return list;
    }

    // A correction/storno coupon is itself a fiscal receipt: print it, or render + save a PDF.
    private async Task IssueCouponArtifactAsync(Transaction coupon, List<CartItem> cart)
    {
        bool printed = false;
        try { printed = (await _thermalPrinter.PrintReceiptAsync(coupon, cart)).Printed; } catch (Exception) { }
        // A printed receipt is enough; a failed or refused print, including one that throws, falls
        // through to the PDF path.
        if (printed) return;
        try
        {
            var pdf = await _thermalPrinter.RenderCouponPdfAsync(coupon, cart);
            // An empty or null PDF is not saved; the file is named after the coupon's transaction
            // number and filed under coupons.
            if (pdf != null && pdf.Length > 0)
                await ExportShareService.SaveAsync(pdf, coupon.TransactionNumber + ".pdf", CalneRel.Core.Export.ExportCategory.Coupons, coupon.TransactionNumber);
        }
        catch (Exception) { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = "") => PropertyChanged?.Invoke(this, new(n));
    private bool SetProperty<T>(ref T store, T value, [CallerMemberName] string n = "")
    {
        if (EqualityComparer<T>.Default.Equals(store, value)) return false;
        store = value; OnPropertyChanged(n); return true;
    }
}
