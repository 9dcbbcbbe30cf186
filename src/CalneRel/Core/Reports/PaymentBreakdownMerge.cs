using System.Collections.Generic;
using System.Linq;
using CalneRel.Core.Printing;

namespace CalneRel.Core.Reports
{
    /// <summary>
    /// Pure, unit-testable payment breakdown merge.
    /// A SQL-only aggregate counts each transaction under its primary method
    /// only. For rows with several payment lines the breakdown is rebuilt from
    /// <c>PaymentsJson</c>; single rows stay as the SQL aggregate has them.
    /// </summary>
    public static class PaymentBreakdownMerge
    {
        public sealed record Entry(string Method, int Cnt, decimal Amount);

        /// <summary>A row's tender inputs: its scalar primary method, its charge
        /// total, and its <c>PaymentsJson</c>.</summary>
        public sealed record MultiRow(string PrimaryMethod, decimal Total, string? PaymentsJson);

        /// <summary>
        /// Merge a SQL-only aggregate with the per-transaction breakdown of
        /// multi-payment rows.
        ///  - The SQL aggregate is taken as the starting point.
        ///  - For each row with at least two payment lines, its (primary method,
        ///    total) contribution is removed and the legs resolved by
        ///    <see cref="CouponPayments.Resolve"/> are added instead.
        ///  - A null method is counted as "Cash".
        /// </summary>
        public static List<Entry> Apply(
            IEnumerable<Entry> sqlAggregate,
            IEnumerable<MultiRow> multiRows)
        {
            var amount = new Dictionary<string, decimal>();
            var count = new Dictionary<string, int>();

            void Add(string method, int cnt, decimal amt)
            {
                // Both dictionaries are always updated together, so every key in amount also has a
                // count.
                method ??= "Cash";
                amount[method] = amount.TryGetValue(method, out var a) ? a + amt : amt;
                count[method] = count.TryGetValue(method, out var c) ? c + cnt : cnt;
            }

            // 1. Seed with the SQL aggregate.
            foreach (var e in sqlAggregate ?? System.Array.Empty<Entry>())
                Add(e.Method, e.Cnt, e.Amount);

            // 2. Rebuild each multi row from PaymentsJson.
            foreach (var row in multiRows ?? System.Array.Empty<MultiRow>())
            {
                // Only rows with at least two payment lines are rebuilt.
                if (CouponPayments.CountPaymentLines(row.PaymentsJson) < 2)
                    continue;

                // Resolved before the subtraction so the legs come from the same JSON and total as
                // the removed contribution.
                var resolved = CouponPayments.Resolve(row.PaymentsJson, row.PrimaryMethod, row.Total);

                // Remove the SQL's (primary-method, total) contribution for this row,
                // then add the breakdown back. A null primary method lands in "Cash".
                Add(row.PrimaryMethod ?? "Cash", -1, -row.Total);
                // Each leg counts as one transaction for its method, so a row split three ways
                // adds three to the counts in total.
                foreach (var (method, legAmount) in resolved)
                    Add(method, +1, legAmount);
            }

            // 3. Drop empty buckets; order by amount descending, then by method.
            return amount.Keys
                .Where(m => amount[m] != 0m || count[m] != 0)
                .Select(m => new Entry(m, count[m], amount[m]))
                .OrderByDescending(e => e.Amount)
                .ThenBy(e => e.Method)
                .ToList();
        }
    }
}
