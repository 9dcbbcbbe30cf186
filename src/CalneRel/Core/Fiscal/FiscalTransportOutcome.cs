namespace CalneRel.Core.Fiscal;

/// <summary>
/// What one transport attempt proves about a submission; see <see cref="FiscalTransportClassifier"/>.
/// </summary>
public enum FiscalTransportOutcome
{
    NotAttempted,
    DefinitelyNotSent,
    PossiblySent,
    Confirmed,
    Rejected,
}
