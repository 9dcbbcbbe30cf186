/*
 * Carries an export's file bytes and suggested name, plus counts of not-transmitted,
 * sent-unconfirmed and rejected items.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services.Export;

public sealed class UntransmittedExportResult
{
    public byte[] Content { get; init; } = Array.Empty<byte>();
    public string SuggestedFileName { get; init; } = "";
    public int NotTransmitted { get; init; }
    public int SentUnconfirmed { get; init; }
    public int Rejected { get; init; }
    /// <summary>
    /// Sum of the three counts, computed on each read: counts 2, 1 and 0 give 3.
    /// </summary>
    public int Total => NotTransmitted + SentUnconfirmed + Rejected;
}
