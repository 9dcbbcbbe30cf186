namespace CalneRel.Core;

/// <summary>The stored <c>Transaction.SubmissionState</c> values; see <see cref="Fiscal.FiscalTransportClassifier.ToSubmissionState"/>.</summary>
public enum SubmissionState
{
    NotSent,
    SentUnconfirmed,
    Confirmed,
    Rejected,
}
