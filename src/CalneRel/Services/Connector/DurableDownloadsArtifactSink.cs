using CalneRel.Core.Export;
using CalneRel.Services.Export;

namespace CalneRel.Services.Connector;

/// <summary>
/// Adapter from the connector's <see cref="IConnectorArtifactSink"/> to the durable
/// Downloads pipeline. Platform-free: it only routes bytes through
/// <see cref="ExportShareService.SaveAsync"/> and returns false when nothing was saved.
/// </summary>
public sealed class DurableDownloadsArtifactSink : IConnectorArtifactSink
{
    public async Task<bool> SaveCouponPdfAsync(byte[] pdf, string nameStem, CancellationToken ct = default)
    {
        if (pdf == null || pdf.Length <= 0) return false;
        // A blank or whitespace stem falls back to "coupon" before sanitizing, so the saved file
        // always has a base name.
        string name = ExportLocationPolicy.SanitizeFileName(string.IsNullOrWhiteSpace(nameStem) ? "coupon" : nameStem);
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
        try
        {
            var r = await ExportShareService.SaveAsync(
                pdf, name, ExportCategory.Coupons, shareTitle: name, offerShare: false);
            return r.Saved;
        }
        catch (Exception)
        {
            // Any failure in the save pipeline is reported as false, the same as a save that
            // stored nothing.
            return false;
        }
    }
}
