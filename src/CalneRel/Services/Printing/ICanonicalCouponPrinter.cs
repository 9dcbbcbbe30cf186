using CalneRel.Core.Fiscal.Document;
using CalneRel.Models.Database;

namespace CalneRel.Services.Printing;

/// <summary>
/// The one coupon-print surface the platform adapters reach. Owning the authority gate, the
/// claim and the fail-closed outcome behind this contract is what lets a rendering or
/// transport adapter be added — or the retired DRAFT path deleted — without another call site
/// being touched.
/// </summary>
public interface ICanonicalCouponPrinter
{
    /// <summary>
    /// The outcome is always typed, so a failed gate or claim is reported rather than silently
    /// skipped.
    /// </summary>
    Task<CanonicalPrintOutcome> PrintWindowsAsync(Transaction transaction, bool isReprintCopy);

    /// <summary>Serviced-print artifact, carrying the accounted side renderer's findings.</summary>
    Task<(CouponArtifact? Artifact, CanonicalPrintOutcome Outcome)> RenderDigitalArtifactAsync(
        Transaction transaction, bool isReprintCopy);

    /// <summary>
    /// Each byte array is one raster stripe to send in order; check the outcome before sending
    /// them.
    /// </summary>
    Task<(IReadOnlyList<byte[]>? Band, CanonicalPrintOutcome Outcome)> BuildEscPosAsync(
        Transaction transaction, bool isReprintCopy);

    /// <summary>
    /// Pdf is null whenever the outcome is a failure.
    /// </summary>
    Task<(byte[]? PdfBytes, CanonicalPrintOutcome Outcome)> RenderPdfAsync(
        Transaction transaction, bool isReprintCopy);
}
