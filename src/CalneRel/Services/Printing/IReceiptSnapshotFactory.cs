using CalneRel.Core.Fiscal.Document;
using CalneRel.Models.Database;

namespace CalneRel.Services.Printing;

/// <summary>
/// Freezes the persisted commercial+print artifact inside the fiscal save transaction —
/// the form a receipt IS once committed, so it is never rebuilt from live
/// tables or live product links. <c>grossUnitPrices</c> index-aligns with the items.
/// </summary>
public interface IReceiptSnapshotFactory
{
    /// <returns>True if a draft was written; false when beyond the safe ceiling (a marker
    /// instead — such a transaction only ever takes the refuse-without-primary-proof path).</returns>
    Task<bool> CaptureAsync(
        Transaction transaction, IReadOnlyList<TransactionItem> items,
        IReadOnlyList<decimal?> grossUnitPrices, FiscalDocumentKind kind);

    /// <summary>
    /// The correction is captured against its original, so its snapshot can refer to the frozen
    /// parent; a return capture is given only for returns.
    /// </summary>
    Task<bool> CaptureCorrectionAsync(
        Transaction correction, Transaction original, FiscalDocumentKind kind,
        ReturnCapture? returnCapture = null);
}
