/*
 * Holds a return coupon's mapped returned lines, returned and remaining totals, and line count.
 */
using System.Collections.Generic;

namespace CalneRel.Core.Fiscal.Document;

public sealed record ReturnSection(
    IReadOnlyList<ReceiptItemLine> ReturnedItems,
    ReceiptMoney TotalReturned,
    ReceiptMoney TotalRemaining,
    int ReturnedItemCount);
