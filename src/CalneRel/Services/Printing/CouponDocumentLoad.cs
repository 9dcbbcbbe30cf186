using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Services.Printing;

/// <summary>
/// The result of loading a transaction's canonical document: the document itself, or the reasons
/// it cannot be printed.
/// </summary>
public sealed record CouponDocumentLoad(
    FiscalReceiptDocument? Document,
    IReadOnlyList<SnapshotProblem> Problems)
{
    /// <summary>
    /// A document that is present but carries problems is not printable, so both conditions are
    /// required.
    /// </summary>
    public bool IsLoaded => Document is not null && Problems.Count == 0;
}
