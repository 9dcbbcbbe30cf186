using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Services.Printing;

/// <summary>The returned lines of a document together with the returned and the
/// remaining totals, in cents.</summary>
public sealed record ReturnCapture(
    IReadOnlyList<ReturnedLineCapture> Lines,
    long TotalReturnedCents,
    long TotalRemainingCents)
{
    /// <summary>
    /// Same order as Lines; a new list is built on each read, and duplicates are kept as they are.
    /// </summary>
    public IReadOnlyList<int> SourceTransactionItemIds =>
        Lines.Select(l => l.SourceTransactionItemId).ToList();
}
