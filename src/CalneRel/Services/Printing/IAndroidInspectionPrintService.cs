namespace CalneRel.Services.Printing;

/// <summary>
/// Embedded Android print, scoped to the one purpose this build supports: walking a committed
/// inspection asset the way the government inspector reads it. It is not a general reprint; it
/// takes its only source from <see cref="CalneRel.Core.Inspection.InspectionAsset.ReE"/>, so the
/// WREFITOLJ anomaly is unreachable from this path by construction. <c>ReprintReceiptAsync</c>
/// remains a desktop/mobile capability that retires when mobile stops reaching the ATK directly.
/// </summary>
public interface IAndroidInspectionPrintService
{
    /// <summary>False on Windows — the caller must use the desktop service rather than fall back to this one.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Paper width defaults to 80 mm, matching the thermal coupon width.
    /// </summary>
    Task<InspectionPrintReport> PrintAsync(int paperProfileMm = 80, CancellationToken ct = default);
}
