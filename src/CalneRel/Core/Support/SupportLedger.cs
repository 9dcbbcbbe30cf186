/*
 * Defines the JSON shapes of a support digest over the submission ledger and builds one. Build
 * expects rows sorted newest first and keeps at most cap of them. It counts the kept rows per
 * phase in ordinal key order and takes the window bounds from the first and last kept rows. Chain
 * status and the total row count are copied through unchanged; nothing here checks the chain or
 * the row order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>
/// One persisted submission-log row as surfaced in support evidence.
/// </summary>
public sealed class SupportLedgerRow
{
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("timestampUtc")] public string TimestampUtc { get; init; } = "";
    /// <summary>
    /// Build counts a blank or whitespace phase under "UNKNOWN".
    /// </summary>
    [JsonPropertyName("phase")] public string Phase { get; init; } = "";
    [JsonPropertyName("trigger")] public string Trigger { get; init; } = "";
    [JsonPropertyName("httpStatus")] public int? HttpStatus { get; init; }
    [JsonPropertyName("attemptNumber")] public int AttemptNumber { get; init; }
    [JsonPropertyName("transactionNumber")] public string TransactionNumber { get; init; } = "";
    [JsonPropertyName("nuikf")] public string Nuikf { get; init; } = "";
    [JsonPropertyName("atkTransactionId")] public string AtkTransactionId { get; init; } = "";
    [JsonPropertyName("environment")] public string Environment { get; init; } = "";
    [JsonPropertyName("verdict")] public string Verdict { get; init; } = "";
}

public sealed class SupportLedgerWindow
{
    [JsonPropertyName("count")] public int Count { get; init; }
    [JsonPropertyName("newestUtc")] public string NewestUtc { get; init; } = "";
    [JsonPropertyName("newestSeq")] public long NewestSeq { get; init; }
    [JsonPropertyName("oldestUtc")] public string OldestUtc { get; init; } = "";
    [JsonPropertyName("oldestSeq")] public long OldestSeq { get; init; }
}

public sealed class SupportLedgerDigestModel
{
    [JsonPropertyName("cap")] public int Cap { get; init; }
    /// <summary>
    /// Build never sets this, so every model it returns carries true.
    /// </summary>
    [JsonPropertyName("bounded")] public bool Bounded { get; init; } = true;
    [JsonPropertyName("totalRowsInLedger")] public int TotalRowsInLedger { get; init; }
    [JsonPropertyName("chainIntact")] public bool ChainIntact { get; init; }
    [JsonPropertyName("chainBrokenAtSeq")] public long ChainBrokenAtSeq { get; init; }
    /// <summary>
    /// Build fills this with an ordinal SortedDictionary, so keys enumerate in a fixed order.
    /// </summary>
    [JsonPropertyName("phaseCounts")] public IReadOnlyDictionary<string, int> PhaseCounts { get; init; } = new Dictionary<string, int>();
    [JsonPropertyName("window")] public SupportLedgerWindow Window { get; init; } = new();
    [JsonPropertyName("recentRows")] public IReadOnlyList<SupportLedgerRow> RecentRows { get; init; } = new List<SupportLedgerRow>();
}

/// <summary>
/// Pure, platform-free deriver: caps the newest rows, counts phases and reduces them to a window.
/// Given the same inputs it returns equal models. recentRowsNewestFirst must be ordered by seq descending.
/// </summary>
public static class SupportLedgerDigest
{
    public static SupportLedgerDigestModel Build(
        IReadOnlyList<SupportLedgerRow>? recentRowsNewestFirst,
        bool chainIntact,
        long chainBrokenAtSeq,
        int totalRowsInLedger,
        int cap)
    {
        var rows = recentRowsNewestFirst ?? Array.Empty<SupportLedgerRow>();
        // The newest cap rows are copied: 50 rows with cap 20 keep rows 0 to 19. A cap of zero or
        // less keeps all rows, and when no capping happens the caller's own list becomes
        // RecentRows.
        var recent = cap > 0 && rows.Count > cap ? Take(rows, cap) : rows;
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in recent)
        {
            var phase = string.IsNullOrWhiteSpace(r.Phase) ? "UNKNOWN" : r.Phase;
            // Rows with phases "A", " ", "A" give {A: 2, UNKNOWN: 1}.
            counts[phase] = counts.TryGetValue(phase, out var c) ? c + 1 : 1;
        }
        // With no rows the window keeps Count 0, empty timestamps and zero seqs.
        var window = new SupportLedgerWindow { Count = recent.Count };
        if (recent.Count > 0)
        {
            // Index 0 is taken as newest and the last index as oldest, so input in another order
            // gives bounds that are not the true newest and oldest rows.
            var newest = recent[0];
            var oldest = recent[^1];
            window = new SupportLedgerWindow
            {
                Count = recent.Count,
                NewestSeq = newest.Seq,
                NewestUtc = newest.TimestampUtc,
                OldestSeq = oldest.Seq,
                OldestUtc = oldest.TimestampUtc,
            };
        }
        return new SupportLedgerDigestModel
        {
            Cap = cap,
            TotalRowsInLedger = totalRowsInLedger,
            ChainIntact = chainIntact,
            ChainBrokenAtSeq = chainBrokenAtSeq,
            PhaseCounts = counts,
            Window = window,
            RecentRows = recent,
        };
    }

    /// <summary>
    /// Expects cap to be no larger than rows.Count, which the check in Build ensures; otherwise the
    /// indexer would run past the end.
    /// </summary>
    private static IReadOnlyList<SupportLedgerRow> Take(IReadOnlyList<SupportLedgerRow> rows, int cap)
    {
        var copy = new List<SupportLedgerRow>(cap);
        for (int index = 0; index < cap; index++) copy.Add(rows[index]);
        return copy;
    }
}
