using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>Coupon redemption counts keyed by SyncStatus. SentUnconfirmed is surfaced so a
/// reviewer sees outstanding uploads; the app never auto-resends it (double-issuance guard).</summary>
public sealed class SupportSyncSummaryModel
{
    [JsonPropertyName("notSent")] public int NotSent { get; init; }
    [JsonPropertyName("sentUnconfirmed")] public int SentUnconfirmed { get; init; }
    [JsonPropertyName("rejected")] public int Rejected { get; init; }
    [JsonPropertyName("outstandingTotal")] public int OutstandingTotal { get; init; }
    [JsonPropertyName("note")] public string Note { get; init; } =
        "SentUnconfirmed coupons require manual verification; the app never auto-resends them.";
}

public static class SupportSyncSummary
{
    public static SupportSyncSummaryModel Build(int notSent, int sentUnconfirmed, int rejected)
    {
        // Negative counts are clamped to 0, so (-3, 2, 1) gives a total of 3.
        int a = System.Math.Max(0, notSent), b = System.Math.Max(0, sentUnconfirmed), r = System.Math.Max(0, rejected);
        // The total is a plain int sum with no overflow check.
        return new SupportSyncSummaryModel { NotSent = a, SentUnconfirmed = b, Rejected = r, OutstandingTotal = a + b + r };
    }
}
