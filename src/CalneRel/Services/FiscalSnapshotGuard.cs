using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// Service-level enforcement that an issued sales invoice's <em>rendered</em> fiscal facts and
/// identifiers cannot drift.
///
/// The durable <c>Transactions</c> row is otherwise freely UPDATE-able through the generic
/// repository path, so a later edit could overwrite a value the fiscal device or the printed
/// receipt had already consumed, or rewrite issued reference identifiers.
///
/// <list type="bullet">
///   <item><description>
///     <see cref="IsFrozen"/> tells a caller whether the row is frozen at all, keyed on the
///     single-sourced <see cref="FiscalFreezePolicy"/>.
///   </description></item>
///   <item><description>
///     <see cref="EnsureFrozenContentIsUnchanged"/> compares a proposed update against the row's
///     <b>original</b> (pre-edit) loaded state and throws
///     <see cref="InvalidOperationException"/> if any guarded fiscal field differs.
///   </description></item>
///   <item><description>
///     <see cref="IsItemStorageStable"/>, <see cref="ItemMoneyMatchesExactly"/>, and
///     <see cref="AdoptCanonicalMoney"/> give the line write path the same money guard as the
///     parent transaction.
///   </description></item>
/// </list>
///
/// This does not re-tax, re-price or re-run VAT math; it only adds a store guard against an
/// in-place edit of already-consumed values.
/// </summary>
public static class FiscalSnapshotGuard
{
    /// <summary>
    /// True when <paramref name="durable"/> is a fiscal-frozen sales invoice whose rendered
    /// amounts and issued references must not be rewritten. Single-sources the predicate with
    /// <see cref="FiscalFreezePolicy.IsFrozen"/>.
    /// </summary>
    public static bool IsFrozen(Transaction durable)
    {
        ArgumentNullException.ThrowIfNull(durable);
        // Delegates to FiscalFreezePolicy so this guard and every other caller share a single
        // freeze predicate.
        return FiscalFreezePolicy.IsFrozen(durable.FiscalFrozenUtc,
            durable.Status, durable.SubmissionState, durable.FiscalNumber);
    }

    /// <summary>
    /// Canonicalize the money scalars on the parent invoice transaction to cents. Returns
    /// <c>true</c> when any value was changed. Idempotent: a transaction already on cents is left
    /// untouched.
    ///
    /// The six scalars are <c>TotalAmount</c> / <c>TaxAmount</c> / <c>SubTotal</c> (from
    /// <see cref="FiscalMoney.CanonicalHeader"/>) and <c>DiscountAmount</c> / <c>CashTendered</c> /
    /// <c>ChangeReturned</c> (rounded with <see cref="FiscalMoney.Cents"/>).
    /// </summary>
    public static bool Canonicalize(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        // SubTotal is derived from TotalAmount and TaxAmount alone. Whatever SubTotal held before
        // is not an input, so any earlier value is replaced by the derived one.
        var (total, tax, subTotal) = FiscalMoney.CanonicalHeader(
            transaction.TotalAmount, transaction.TaxAmount);
        var discount = FiscalMoney.Cents(transaction.DiscountAmount);
        var cashTendered = FiscalMoney.Cents(transaction.CashTendered);
        var changeReturned = FiscalMoney.Cents(transaction.ChangeReturned);

        // Compute the flag before the assignments below. Once the fields are overwritten, every
        // comparison would be against the new value and would always come out false.
        var changed = transaction.TotalAmount != total
                   || transaction.TaxAmount != tax
                   || transaction.SubTotal != subTotal
                   || transaction.DiscountAmount != discount
                   || transaction.CashTendered != cashTendered
                   || transaction.ChangeReturned != changeReturned;

        // Assign every field unconditionally. Writing back a value that already matches is
        // harmless, and that is what keeps the method idempotent.
        transaction.TotalAmount = total;
        transaction.TaxAmount = tax;
        transaction.SubTotal = subTotal;
        transaction.DiscountAmount = discount;
        transaction.CashTendered = cashTendered;
        transaction.ChangeReturned = changeReturned;
        return changed;
    }

    /// <summary>
    /// True when every header money scalar survives the storage round trip without change. It
    /// checks only; it never modifies the transaction.
    /// </summary>
    public static bool IsStorageStable(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        return FiscalMoney.SurvivesStorageRoundTrip(transaction.TotalAmount)
            && FiscalMoney.SurvivesStorageRoundTrip(transaction.TaxAmount)
            && FiscalMoney.SurvivesStorageRoundTrip(transaction.SubTotal)
            && FiscalMoney.SurvivesStorageRoundTrip(transaction.DiscountAmount)
            && FiscalMoney.SurvivesStorageRoundTrip(transaction.CashTendered)
            && FiscalMoney.SurvivesStorageRoundTrip(transaction.ChangeReturned);
    }

    // ---- Per-line parity (TransactionItems write path) -------------------
    //
    // The money columns of ONE TransactionItem row: quantity, tax rate, unit prices, discount,
    // line gross, line discount percent, tax amount and total amount.

    /// <summary>
    /// Canonicalize one TransactionItem row onto the storage-stable grid. Returns <c>true</c>
    /// when anything changed. Idempotent: a canonical row is left untouched.
    /// </summary>
    public static bool CanonicalizeItem(TransactionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var quantity = FiscalMoney.StorageStable(item.Quantity);
        var taxRate = FiscalMoney.StorageStable(item.TaxRate);
        var unitPrice = FiscalMoney.StorageStable(item.UnitPrice);
        var unitPriceGross = FiscalMoney.StorageStable(item.UnitPriceGross);
        var discountGross = FiscalMoney.StorageStable(item.DiscountGross);
        var lineTotalGross = FiscalMoney.StorageStable(item.LineTotalGross);
        // A null percent stays null; only a present value is moved onto the grid.
        decimal? lineDiscountPercent = item.LineDiscountPercent.HasValue
            ? FiscalMoney.StorageStable(item.LineDiscountPercent.Value) : null;
        var taxAmount = FiscalMoney.Units(item.TaxAmount);
        // Round the sum of total and tax onto the grid first, then subtract the rounded tax. This
        // keeps the stored TotalAmount + TaxAmount equal to the rounded gross, instead of carrying
        // two separate rounding errors into the sum.
        var totalAmount = FiscalMoney.Units(item.TotalAmount + item.TaxAmount) - taxAmount;

        var changed = item.Quantity != quantity
                   || item.TaxRate != taxRate
                   || item.UnitPrice != unitPrice
                   || item.UnitPriceGross != unitPriceGross
                   || item.DiscountGross != discountGross
                   || item.LineTotalGross != lineTotalGross
                   || item.LineDiscountPercent != lineDiscountPercent
                   || item.TaxAmount != taxAmount
                   || item.TotalAmount != totalAmount;

        item.Quantity = quantity;
        item.TaxRate = taxRate;
        item.UnitPrice = unitPrice;
        item.UnitPriceGross = unitPriceGross;
        item.DiscountGross = discountGross;
        item.LineTotalGross = lineTotalGross;
        item.LineDiscountPercent = lineDiscountPercent;
        item.TaxAmount = taxAmount;
        item.TotalAmount = totalAmount;
        return changed;
    }

    /// <summary>
    /// Line counterpart of IsStorageStable. A null LineDiscountPercent counts as stable.
    /// </summary>
    public static bool IsItemStorageStable(TransactionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return FiscalMoney.SurvivesStorageRoundTrip(item.Quantity)
            && FiscalMoney.SurvivesStorageRoundTrip(item.TaxRate)
            && FiscalMoney.SurvivesStorageRoundTrip(item.UnitPrice)
            && FiscalMoney.SurvivesStorageRoundTrip(item.UnitPriceGross)
            && FiscalMoney.SurvivesStorageRoundTrip(item.DiscountGross)
            && FiscalMoney.SurvivesStorageRoundTrip(item.LineTotalGross)
            && (!item.LineDiscountPercent.HasValue
                || FiscalMoney.SurvivesStorageRoundTrip(item.LineDiscountPercent.Value))
            && FiscalMoney.SurvivesStorageRoundTrip(item.TaxAmount)
            && FiscalMoney.SurvivesStorageRoundTrip(item.TotalAmount);
    }

    /// <summary>True when every parity-guarded money column is exactly equal between the
    /// prefetched original line and the about-to-be-written line — the "unchanged re-save"
    /// test.</summary>
    public static bool ItemMoneyMatchesExactly(TransactionItem a, TransactionItem b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Decimal == compares numeric value and ignores scale, so 1.0 and 1.00 count as equal.
        // There is no rounding tolerance here, unlike EnsureFrozenItemContentIsUnchanged.
        return a.Quantity == b.Quantity
            && a.TaxRate == b.TaxRate
            && a.UnitPrice == b.UnitPrice
            && a.UnitPriceGross == b.UnitPriceGross
            && a.DiscountGross == b.DiscountGross
            && a.LineTotalGross == b.LineTotalGross
            && a.LineDiscountPercent == b.LineDiscountPercent
            && a.TaxAmount == b.TaxAmount
            && a.TotalAmount == b.TotalAmount;
    }

    /// <summary>
    /// Copies the canonical money columns of the parent transaction from <paramref name="source"/>
    /// onto <paramref name="target"/>. All other fields of the target stay untouched.
    /// </summary>
    public static void AdoptCanonicalMoney(Transaction source, Transaction target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // Only the six money scalars are copied; issued identifiers and content fields on the
        // target are left as they are.
        target.SubTotal = source.SubTotal;
        target.TaxAmount = source.TaxAmount;
        target.TotalAmount = source.TotalAmount;
        target.DiscountAmount = source.DiscountAmount;
        target.CashTendered = source.CashTendered;
        target.ChangeReturned = source.ChangeReturned;
    }

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when <paramref name="proposed"/> would change
    /// any guarded fiscal field of <paramref name="original"/>.
    ///
    /// Money compares at cent precision; dates, ids and text compare exactly (<c>null</c> and
    /// <c>""</c> are distinct).
    /// </summary>
    public static void EnsureFrozenContentIsUnchanged(Transaction original, Transaction proposed)
    {
        // Both arguments are null-checked inside DescribeContentDifference before any field is
        // read.
        var changedField = DescribeContentDifference(original, proposed);
        if (changedField is not null)
            throw new InvalidOperationException(
                $"Issued fiscal record field '{changedField}' is immutable.");
    }

    /// <summary>
    /// Returns the first guarded fiscal field whose value would change, or <c>null</c> when
    /// <paramref name="proposed"/> preserves every guarded field of <paramref name="original"/>.
    /// </summary>
    public static string? DescribeContentDifference(Transaction original, Transaction proposed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(proposed);
        // The comparison stops at the first differing field, which is reported by throwing. Only a
        // FiscalContentDifference is caught here, so any other exception still propagates to the
        // caller.
        try
        {
            CompareContent(original, proposed);
            return null;
        }
        catch (FiscalContentDifference difference)
        {
            return difference.Field;
        }
    }

    /// <summary>
    /// The order of the checks below decides which field is reported when several differ. The first
    /// mismatch in this order wins.
    /// </summary>
    private static void CompareContent(Transaction original, Transaction proposed)
    {
        // Each fiscal field compares independently; money at cent precision.
        EnsureSame(nameof(Transaction.TransactionNumber), original.TransactionNumber, proposed.TransactionNumber);
        EnsureSame(nameof(Transaction.TransactionDate), original.TransactionDate, proposed.TransactionDate);
        EnsureSame(nameof(Transaction.CustomerName), original.CustomerName, proposed.CustomerName);
        EnsureSame(nameof(Transaction.CustomerTaxId), original.CustomerTaxId, proposed.CustomerTaxId);
        EnsureSame(nameof(Transaction.CustomerAddress), original.CustomerAddress, proposed.CustomerAddress);
        EnsureSame(nameof(Transaction.CustomerPhone), original.CustomerPhone, proposed.CustomerPhone);
        EnsureSame(nameof(Transaction.CustomerEmail), original.CustomerEmail, proposed.CustomerEmail);
        EnsureSameMoney(nameof(Transaction.SubTotal), original.SubTotal, proposed.SubTotal);
        EnsureSameMoney(nameof(Transaction.TaxAmount), original.TaxAmount, proposed.TaxAmount);
        EnsureSameMoney(nameof(Transaction.TotalAmount), original.TotalAmount, proposed.TotalAmount);
        EnsureSameMoney(nameof(Transaction.DiscountAmount), original.DiscountAmount, proposed.DiscountAmount);
        EnsureSame(nameof(Transaction.PaymentMethod), original.PaymentMethod, proposed.PaymentMethod);
        EnsureSame(nameof(Transaction.CreatedDate), original.CreatedDate, proposed.CreatedDate);
        EnsureSame(nameof(Transaction.UserId), original.UserId, proposed.UserId);
        EnsureSame(nameof(Transaction.OperatorNameOverride), original.OperatorNameOverride, proposed.OperatorNameOverride);
        EnsureSame(nameof(Transaction.OperatorExternalId), original.OperatorExternalId, proposed.OperatorExternalId);
        EnsureSame(nameof(Transaction.ReferenceNo), original.ReferenceNo, proposed.ReferenceNo);
        EnsureSame(nameof(Transaction.PaymentsJson), original.PaymentsJson, proposed.PaymentsJson);
        EnsureSameMoney(nameof(Transaction.CashTendered), original.CashTendered, proposed.CashTendered);
        EnsureSameMoney(nameof(Transaction.ChangeReturned), original.ChangeReturned, proposed.ChangeReturned);
        EnsureSame(nameof(Transaction.IntegrationInboxId), original.IntegrationInboxId, proposed.IntegrationInboxId);
    }

    /// <summary>
    /// Enforces singleton assignment for the issued-reference set. All other issuance
    /// money/content fields are covered by <see cref="CompareContent"/>.
    /// </summary>
    public static void EnsureIdentityIsSetOnce(Transaction original, Transaction proposed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(proposed);
        // Each field is checked independently. The first identifier that changes between two set
        // values throws, and the error names that field.
        EnsureSetOnce(nameof(Transaction.FiscalNumber), original.FiscalNumber, proposed.FiscalNumber);
        EnsureSetOnce(nameof(Transaction.ReceiptNumber), original.ReceiptNumber, proposed.ReceiptNumber);
        EnsureSetOnce(nameof(Transaction.AtkTransactionId), original.AtkTransactionId, proposed.AtkTransactionId);
        EnsureSetOnce(nameof(Transaction.AtkCouponId), original.AtkCouponId, proposed.AtkCouponId);
        EnsureSetOnce(nameof(Transaction.AtkCouponIdText), original.AtkCouponIdText, proposed.AtkCouponIdText);
        EnsureSetOnce(nameof(Transaction.FiscalCouponTypeAtIssue), original.FiscalCouponTypeAtIssue, proposed.FiscalCouponTypeAtIssue);
        EnsureSetOnce(nameof(Transaction.ReferenceCouponIdAtIssue), original.ReferenceCouponIdAtIssue, proposed.ReferenceCouponIdAtIssue);
        EnsureSetOnce(nameof(Transaction.CorrectionEffectsAppliedUtc), original.CorrectionEffectsAppliedUtc, proposed.CorrectionEffectsAppliedUtc);
        EnsureSetOnce(nameof(Transaction.IssuedOfflineUtc), original.IssuedOfflineUtc, proposed.IssuedOfflineUtc);
        EnsureSetOnce(nameof(Transaction.FiscalDeviceId), original.FiscalDeviceId, proposed.FiscalDeviceId);
        EnsureSetOnce(nameof(Transaction.DailyCouponNumber), original.DailyCouponNumber, proposed.DailyCouponNumber);
        EnsureSetOnce(nameof(Transaction.FiscalFrozenUtc), original.FiscalFrozenUtc, proposed.FiscalFrozenUtc);
        EnsureSetOnce(nameof(Transaction.FiscalIssuedAtUtc), original.FiscalIssuedAtUtc, proposed.FiscalIssuedAtUtc);
        EnsureSetOnce(nameof(Transaction.IssuanceChannel), original.IssuanceChannel, proposed.IssuanceChannel);
        EnsureSetOnce(nameof(Transaction.FiscalBusinessNuiAtIssue), original.FiscalBusinessNuiAtIssue, proposed.FiscalBusinessNuiAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalPosIdAtIssue), original.FiscalPosIdAtIssue, proposed.FiscalPosIdAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalBranchIdAtIssue), original.FiscalBranchIdAtIssue, proposed.FiscalBranchIdAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalApplicationIdAtIssue), original.FiscalApplicationIdAtIssue, proposed.FiscalApplicationIdAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalEnvironmentAtIssue), original.FiscalEnvironmentAtIssue, proposed.FiscalEnvironmentAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalCertificateFingerprintAtIssue), original.FiscalCertificateFingerprintAtIssue, proposed.FiscalCertificateFingerprintAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalCertificateSubjectAtIssue), original.FiscalCertificateSubjectAtIssue, proposed.FiscalCertificateSubjectAtIssue);
        EnsureSetOnce(nameof(Transaction.FiscalIdentityCapturedUtc), original.FiscalIdentityCapturedUtc, proposed.FiscalIdentityCapturedUtc);
        // The receipt snapshot may be set once and is immutable afterwards.
        EnsureSetOnce(nameof(Transaction.ReceiptSnapshotJson), original.ReceiptSnapshotJson, proposed.ReceiptSnapshotJson);
        // GetValueOrDefault makes a null version and 0 compare the same, so both count as unset
        // for the set-once rule.
        EnsureSetOnce(nameof(Transaction.ReceiptSnapshotVersion),
            original.ReceiptSnapshotVersion.GetValueOrDefault(), proposed.ReceiptSnapshotVersion.GetValueOrDefault());
        EnsureSetOnce(nameof(Transaction.ReceiptSnapshotHash), original.ReceiptSnapshotHash, proposed.ReceiptSnapshotHash);
    }

    /// <summary>
    /// Restores rendered issuance/fiscal values from <paramref name="original"/> onto a post-issue
    /// hydrated object, so the object being saved cannot rewrite the consumed fiscal snapshot.
    /// Issued identifiers are only restored when the original already holds a value.
    /// </summary>
    public static void RestoreFrozenContent(Transaction original, Transaction proposed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(proposed);

        proposed.TransactionNumber = original.TransactionNumber;
        proposed.TransactionDate = original.TransactionDate;
        // FiscalIssuedAtUtc is copied only when the original holds one, like the identifiers
        // below. A null original therefore keeps the proposed value.
        if (original.FiscalIssuedAtUtc.HasValue)
            proposed.FiscalIssuedAtUtc = original.FiscalIssuedAtUtc;
        proposed.CustomerName = original.CustomerName;
        proposed.CustomerTaxId = original.CustomerTaxId;
        proposed.CustomerAddress = original.CustomerAddress;
        proposed.CustomerPhone = original.CustomerPhone;
        proposed.CustomerEmail = original.CustomerEmail;
        proposed.SubTotal = original.SubTotal;
        proposed.TaxAmount = original.TaxAmount;
        proposed.TotalAmount = original.TotalAmount;
        proposed.DiscountAmount = original.DiscountAmount;
        proposed.PaymentMethod = original.PaymentMethod;
        proposed.CreatedDate = original.CreatedDate;
        proposed.UserId = original.UserId;
        proposed.OperatorNameOverride = original.OperatorNameOverride;
        proposed.OperatorExternalId = original.OperatorExternalId;
        proposed.ReferenceNo = original.ReferenceNo;
        proposed.PaymentsJson = original.PaymentsJson;
        proposed.CashTendered = original.CashTendered;
        proposed.ChangeReturned = original.ChangeReturned;
        proposed.IntegrationInboxId = original.IntegrationInboxId;

        // Identifiers are copied only when the original holds one. While the original is still
        // blank, the proposed value survives, so the first issuance can set it.
        if (!string.IsNullOrEmpty(original.IssuanceChannel))
            proposed.IssuanceChannel = original.IssuanceChannel;
        if (!string.IsNullOrEmpty(original.FiscalNumber))
            proposed.FiscalNumber = original.FiscalNumber;
        if (!string.IsNullOrEmpty(original.ReceiptNumber))
            proposed.ReceiptNumber = original.ReceiptNumber;
        if (!string.IsNullOrEmpty(original.AtkTransactionId))
            proposed.AtkTransactionId = original.AtkTransactionId;
        if (!string.IsNullOrEmpty(original.FiscalDeviceId))
            proposed.FiscalDeviceId = original.FiscalDeviceId;
        // For the numeric identifiers, 0 stands for unset, matching the default(T) rule in
        // EnsureSetOnce.
        if (original.AtkCouponId != 0L)
            proposed.AtkCouponId = original.AtkCouponId;
        if (!string.IsNullOrEmpty(original.AtkCouponIdText))
            proposed.AtkCouponIdText = original.AtkCouponIdText;
        if (!string.IsNullOrEmpty(original.FiscalCouponTypeAtIssue))
            proposed.FiscalCouponTypeAtIssue = original.FiscalCouponTypeAtIssue;
        if (!string.IsNullOrEmpty(original.ReferenceCouponIdAtIssue))
            proposed.ReferenceCouponIdAtIssue = original.ReferenceCouponIdAtIssue;
        // A null timestamp means not yet recorded; a recorded one is carried back onto the
        // proposed row.
        if (original.CorrectionEffectsAppliedUtc.HasValue)
            proposed.CorrectionEffectsAppliedUtc = original.CorrectionEffectsAppliedUtc;
        if (original.IssuedOfflineUtc.HasValue)
            proposed.IssuedOfflineUtc = original.IssuedOfflineUtc;
        // DailyCouponNumber follows the same rule: 0 means not yet assigned.
        if (original.DailyCouponNumber != 0)
            proposed.DailyCouponNumber = original.DailyCouponNumber;
        if (original.FiscalFrozenUtc.HasValue)
            proposed.FiscalFrozenUtc = original.FiscalFrozenUtc;
        if (!string.IsNullOrEmpty(original.FiscalBusinessNuiAtIssue))
            proposed.FiscalBusinessNuiAtIssue = original.FiscalBusinessNuiAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalPosIdAtIssue))
            proposed.FiscalPosIdAtIssue = original.FiscalPosIdAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalBranchIdAtIssue))
            proposed.FiscalBranchIdAtIssue = original.FiscalBranchIdAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalApplicationIdAtIssue))
            proposed.FiscalApplicationIdAtIssue = original.FiscalApplicationIdAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalEnvironmentAtIssue))
            proposed.FiscalEnvironmentAtIssue = original.FiscalEnvironmentAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalCertificateFingerprintAtIssue))
            proposed.FiscalCertificateFingerprintAtIssue = original.FiscalCertificateFingerprintAtIssue;
        if (!string.IsNullOrEmpty(original.FiscalCertificateSubjectAtIssue))
            proposed.FiscalCertificateSubjectAtIssue = original.FiscalCertificateSubjectAtIssue;
        if (original.FiscalIdentityCapturedUtc.HasValue)
            proposed.FiscalIdentityCapturedUtc = original.FiscalIdentityCapturedUtc;
    }

    /// <summary>
    /// Compares every issued TransactionItem field used by the legal fiscal snapshot.
    ///
    /// ReturnedQuantity is not compared for equality: later refunds legitimately advance it, so it
    /// may only move forward from its existing value and never past the original quantity.
    /// CreatedDate is compared exactly.
    /// </summary>
    public static void EnsureFrozenItemContentIsUnchanged(
        TransactionItem original,
        TransactionItem proposed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(proposed);

        EnsureSame(nameof(TransactionItem.TransactionId), original.TransactionId, proposed.TransactionId);
        EnsureSame(nameof(TransactionItem.ProductId), original.ProductId, proposed.ProductId);
        EnsureSame(nameof(TransactionItem.SourceLineId), original.SourceLineId, proposed.SourceLineId);
        EnsureSame(nameof(TransactionItem.ExternalProductId), original.ExternalProductId, proposed.ExternalProductId);
        EnsureSame(nameof(TransactionItem.ProductCode), original.ProductCode, proposed.ProductCode);
        EnsureSame(nameof(TransactionItem.ProductName), original.ProductName, proposed.ProductName);
        EnsureSameUnits(nameof(TransactionItem.Quantity), original.Quantity, proposed.Quantity);
        EnsureSameUnits(nameof(TransactionItem.UnitPrice), original.UnitPrice, proposed.UnitPrice);
        EnsureSameUnits(nameof(TransactionItem.UnitPriceGross), original.UnitPriceGross, proposed.UnitPriceGross);
        EnsureSameUnits(nameof(TransactionItem.DiscountGross), original.DiscountGross, proposed.DiscountGross);
        EnsureSameUnitsNullable(nameof(TransactionItem.LineDiscountPercent), original.LineDiscountPercent, proposed.LineDiscountPercent);
        EnsureSameUnits(nameof(TransactionItem.LineTotalGross), original.LineTotalGross, proposed.LineTotalGross);
        EnsureSame(nameof(TransactionItem.Unit), original.Unit, proposed.Unit);
        EnsureSameUnits(nameof(TransactionItem.TaxRate), original.TaxRate, proposed.TaxRate);
        EnsureSame(nameof(TransactionItem.TaxRateCode), original.TaxRateCode, proposed.TaxRateCode);
        EnsureSame(nameof(TransactionItem.CategoryCode), original.CategoryCode, proposed.CategoryCode);
        EnsureSameUnits(nameof(TransactionItem.TaxAmount), original.TaxAmount, proposed.TaxAmount);
        EnsureSameUnits(nameof(TransactionItem.TotalAmount), original.TotalAmount, proposed.TotalAmount);
        EnsureSame(nameof(TransactionItem.CreatedDate), original.CreatedDate, proposed.CreatedDate);
        // ReturnedQuantity is not restored or required to match. Its only rule is the
        // forward-only, capped advance that FiscalRecordMutationPolicy enforces against the
        // original quantity.
        if (!FiscalRecordMutationPolicy.CanAdvanceReturnedQuantity(
            original.Quantity,
            original.ReturnedQuantity,
            proposed.ReturnedQuantity))
        {
            throw new InvalidOperationException(
                "ReturnedQuantity can only advance from its existing value and cannot exceed the original quantity.");
        }
    }

    /// <summary>
    /// Restores the rendered issue-time fiscal representation on a post-issue hydrated child row,
    /// leaving the mutable refund progress column as it is.
    /// </summary>
    public static void RestoreFrozenItemContent(TransactionItem original, TransactionItem proposed)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(proposed);
        // Every issue-time column is copied back. ReturnedQuantity is deliberately left as
        // proposed so refund progress can still be saved.
        proposed.TransactionId = original.TransactionId;
        proposed.ProductId = original.ProductId;
        proposed.SourceLineId = original.SourceLineId;
        proposed.ExternalProductId = original.ExternalProductId;
        proposed.ProductCode = original.ProductCode;
        proposed.ProductName = original.ProductName;
        proposed.Quantity = original.Quantity;
        proposed.UnitPrice = original.UnitPrice;
        proposed.UnitPriceGross = original.UnitPriceGross;
        proposed.DiscountGross = original.DiscountGross;
        proposed.LineDiscountPercent = original.LineDiscountPercent;
        proposed.LineTotalGross = original.LineTotalGross;
        proposed.Unit = original.Unit;
        proposed.TaxRate = original.TaxRate;
        proposed.TaxRateCode = original.TaxRateCode;
        proposed.CategoryCode = original.CategoryCode;
        proposed.TaxAmount = original.TaxAmount;
        proposed.TotalAmount = original.TotalAmount;
        proposed.CreatedDate = original.CreatedDate;
    }

    /// <summary>Exact equality. Null and empty strings are intentionally distinct.</summary>
    private static void EnsureSame<T>(string field, T original, T proposed)
    {
        // EqualityComparer<string>.Default is ordinal and treats null and "" as different values.
        // A null-to-empty rewrite is therefore rejected.
        if (!EqualityComparer<T>.Default.Equals(original, proposed))
            throw new FiscalContentDifference(field);
    }

    /// <summary>Issued fiscal amounts compare via <see cref="FiscalMoney.SameCents"/>.</summary>
    private static void EnsureSameMoney(string field, decimal original, decimal proposed)
    {
        if (!FiscalMoney.SameCents(original, proposed))
            throw new FiscalContentDifference(field);
    }

    /// <summary>
    /// Line columns compare on FiscalMoney's unit grid, not at the cent precision used for header
    /// money.
    /// </summary>
    private static void EnsureSameUnits(string field, decimal original, decimal proposed)
    {
        if (!FiscalMoney.SameUnits(original, proposed))
            throw new FiscalContentDifference(field);
    }

    private static void EnsureSameUnitsNullable(string field, decimal? original, decimal? proposed)
    {
        // A missing value and a present value always differ, including a present zero.
        if (original.HasValue != proposed.HasValue)
            throw new FiscalContentDifference(field);
        // proposed.Value cannot fail here: the HasValue check above guarantees both sides agree on
        // presence.
        if (original.HasValue && !FiscalMoney.SameUnits(original.Value, proposed.Value))
            throw new FiscalContentDifference(field);
    }

    private static void EnsureSetOnce<T>(string field, T original, T proposed)
    {
        // When T is string, default(T) is null, so the generic path below would count "" or
        // whitespace as set. Text is routed to the blank-aware comparison so that blank counts as
        // unset, the same as null.
        if (original is string || proposed is string)
        {
            EnsureSetOnceText(field, original as string, proposed as string);
            return;
        }

        var comparer = EqualityComparer<T>.Default;
        // This throws only when both sides are non-default and they differ. Setting a value over
        // default passes. A proposed value equal to default(T) also passes here.
        if (!comparer.Equals(original, default!) && !comparer.Equals(proposed, default!)
            && !comparer.Equals(original, proposed))
        {
            throw new InvalidOperationException(
                $"Issued fiscal identity field '{field}' cannot be changed.");
        }
    }

    // Blank text counts as unset, so only a change between two non-blank values is rejected.
    private static void EnsureSetOnceText(string field, string? original, string? proposed)
    {
        // Ordinal comparison, so a change in letter case counts as a change to the identifier.
        if (!string.IsNullOrWhiteSpace(original) && !string.IsNullOrWhiteSpace(proposed)
            && !string.Equals(original, proposed, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Issued fiscal identity field '{field}' cannot be changed.");
        }
    }

    /// <summary>
    /// Private nested type, so no caller can throw or catch it by name. It also derives from
    /// InvalidOperationException, which means a leak would still surface as that type.
    /// </summary>
    private sealed class FiscalContentDifference(string field) : InvalidOperationException
    {
        public string Field { get; } = field;
    }
}
