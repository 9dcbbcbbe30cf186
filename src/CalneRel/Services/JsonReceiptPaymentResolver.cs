using CalneRel.Core.Printing;
using CalneRel.Models.JsonReceipt;

namespace CalneRel.Services
{
    /// <summary>
    /// Single source of truth for resolving payment methods from a parsed
    /// <see cref="JsonReceiptData"/>. The highest-amount row becomes the
    /// payment kind; when there is more than one row, all rows are serialized
    /// into the coupon payments JSON.
    /// </summary>
    public static class JsonReceiptPaymentResolver
    {
        /// <summary>
        /// Returns (predominanceKind, couponJson). couponJson is empty string
        /// when only one payment row exists. predominanceKind is the
        /// PaymentMethodName of the highest-amount row.
        /// </summary>
        public static (string Kind, string CouponJson) Resolve(IReadOnlyList<JsonReceiptPayment>? payments)
        {
            // With no payment rows, the kind defaults to "Cash" and no coupon is produced.
            if (payments is null || payments.Count == 0)
                return ("Cash", string.Empty);

            // The row with the highest amount gives the kind. If amounts are tied, the first of
            // them in the list wins, because OrderByDescending keeps the original order.
            var predominant = payments.OrderByDescending(p => p.Amount).First();
            string kind = predominant.PaymentMethodName;

            // A single row needs no coupon, so an empty string is returned.
            if (payments.Count < 2)
                return (kind, string.Empty);

            // Serialize ALL rows (including the predominant)
            var coupon = CouponPayments.Serialize(
                payments.Select(p => (p.PaymentMethodName, p.Amount)));
            return (kind, coupon);
        }
    }
}
