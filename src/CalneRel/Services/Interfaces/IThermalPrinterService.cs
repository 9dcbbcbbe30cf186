namespace CalneRel.Services.Interfaces;

/// <summary>
/// Persistent 80mm ESC/POS thermal printing for finalized coupons (single centralized path used by
/// both desktop and mobile). Prints the coupon with its non-cancellable JED credit-voucher inset
/// when one exists (RULE_C) and best-effort attaches the QR as a native barcode.
/// </summary>
public interface IThermalPrinterService
{
    /// <summary>
    /// Prints one thermal form of the transaction with the canonical fiscal facts
    /// (<c>Fisk.txt:135-171</c>). Every failure, including a lost write race and an unreadable
    /// row, returns a typed, non-transport outcome — silence is never returned.
    /// </summary>
    Task<CalneRel.Core.Printing.PrintAttempt> PrintReceiptAsync(CalneRel.Models.Database.Transaction transaction, System.Collections.Generic.List<CalneRel.ViewModels.CartItem> cartItems);

    /// <summary>Reprints the transaction with explicit paper-only REPRINT wording.</summary>
    Task<CalneRel.Core.Printing.PrintAttempt> ReprintReceiptAsync(CalneRel.Models.Database.Transaction transaction, System.Collections.Generic.List<CalneRel.ViewModels.CartItem> cartItems);

    /// <summary>Prints a test slip using the persisted default coupon.</summary>
    Task<bool> TestPrintAsync();

    /// <summary>
    /// Reports only whether a printer is reachable now; a failed print still comes back through a
    /// PrintAttempt, not through this flag.
    /// </summary>
    Task<bool> IsConnectedAsync();

    /// <summary>
    /// Lists printer names a caller can choose from; an empty list means none was found.
    /// </summary>
    Task<System.Collections.Generic.List<string>> GetAvailablePrintersAsync();

    /// <summary>
    /// Fiscal QR as PNG bytes, or null on failure. Digests exactly the canonical fiscal JSON of
    /// the STORED frozen snapshot — never a live rebuild and never a value
    /// greater than the 512-byte rules limit.
    /// </summary>
    Task<byte[]> BuildCouponQrPngAsync(CalneRel.Models.Database.Transaction transaction);

    /// <summary>Simulation-only PDF (real fiscal data through the GENERAL_PURPOSE layout). Null on failure.</summary>
    Task<byte[]> RenderCouponPdfAsync(CalneRel.Models.Database.Transaction transaction, System.Collections.Generic.List<CalneRel.ViewModels.CartItem> cartItems, bool isReprint = false);

    /// <summary>
    /// The accounted side renderer's PNG proof — the same high-fidelity surface the coupon
    /// adapter prints, returned with its fidelity findings so the harness can prove a DRAFT
    /// dies here rather than inside a test.
    /// </summary>
    Task<(byte[] png, System.Collections.Generic.IReadOnlyList<CalneRel.Core.Fiscal.Document.SnapshotProblem> problems)> RenderCouponArtifactPngAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy = false);
}
