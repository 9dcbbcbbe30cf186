/*
 * Header values for the text export, printed by UntransmittedExportLayout.HeaderLines. The strings
 * are printed as given, and the counts are formatted with thousand separators.
 */
namespace CalneRel.Core.Export;

public sealed class UntransmittedExportMeta
{
    public string BusinessIdentity { get; set; } = "";

    public string Environment { get; set; } = "";
    public string GeneratedUtc { get; set; } = "";
    public string RangeText { get; set; } = "";
    public int NotTransmittedCount { get; set; }
    public int SentUnconfirmedCount { get; set; }
    public int RejectedCount { get; set; }
    /// <summary>
    /// When false, the header omits the rejected count line even if RejectedCount is nonzero.
    /// </summary>
    public bool IncludeRejected { get; set; }
}
