using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CalneRel.Core.Printing;

/// <summary>
/// The ONE place the several-means extension's wire shape lives.
///
/// The payments field is a JSON STRING the application writes once at sale time.
/// An absent or unparseable string falls back to the single-means line the
/// coupon showed before this shape existed, so one single-means coupon carries
/// nothing extra and says what it always said.
/// </summary>
public static class CouponPayments
{
    private static readonly JsonSerializerOptions Options = new();

    private sealed class PaymentDto
    {
        public string? Method { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>How many lines the string names, for the screen's receipt list. Zero is not an error.</summary>
    public static int CountPaymentLines(string? paymentsJson)
    {
        if (string.IsNullOrWhiteSpace(paymentsJson)) return 0;
        // Any parse failure counts as zero lines, so a malformed string never throws into the
        // screen.
        try { return JsonSerializer.Deserialize<List<PaymentDto>>(paymentsJson, Options)?.Count ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// A null sequence serializes as an empty array, which Resolve reads as no lines and falls back
    /// from.
    /// </summary>
    public static string Serialize(IEnumerable<(string method, decimal amount)>? lines)
        => JsonSerializer.Serialize(
            (lines ?? Enumerable.Empty<(string, decimal)>())
                .Select(l => new PaymentDto { Method = l.method, Amount = l.amount })
                .ToList(),
            Options);

    public static IReadOnlyList<(string method, decimal amount)> Resolve(
        string? paymentsJson, string paymentMethod, decimal totalAmount)
    {
        if (!string.IsNullOrWhiteSpace(paymentsJson))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<List<PaymentDto>>(paymentsJson, Options);
                // An empty array is treated like an absent string and falls through to the
                // single-means line.
                if (parsed != null && parsed.Count > 0)
                    return parsed.Select(p => (p.Method ?? "Cash", p.Amount)).ToList();
            }
            catch
            {
                // unparseable -> the single-means line
            }
        }
        // A null method on either path shows as "Cash"; the fallback amount is the whole total.
        return new[] { (paymentMethod ?? "Cash", totalAmount) };
    }
}
