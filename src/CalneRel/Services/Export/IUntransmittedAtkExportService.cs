/*
 * Generates an export of untransmitted records as CSV or PDF, optionally including rejected ones,
 * on behalf of a user id.
 */
#nullable enable

namespace CalneRel.Services.Export;

public enum UntransmittedExportFormat
{
    Csv = 0,
    Pdf = 1,
}
public interface IUntransmittedAtkExportService
{
    Task<UntransmittedExportResult> GenerateAsync(UntransmittedExportFormat format, bool includeRejected, int userId);
}
