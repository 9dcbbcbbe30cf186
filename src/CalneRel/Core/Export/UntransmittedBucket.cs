namespace CalneRel.Core.Export;

/// <summary>The export section a receipt belongs to; see <see cref="UntransmittedExportClassifier"/>.</summary>
public enum UntransmittedBucket
{
    NotIncluded,
    NotTransmitted,
    SentUnconfirmed,
    Rejected,
}
