/*
 * Serialises a chain-recovery marker to canonical text and parses it back. ToCanonicalText writes
 * a fixed header, then the thirteen fields in a fixed order, each as a pipe, its decimal length, a
 * colon and the raw value, so values may hold pipes or colons without escaping. TryParse walks
 * that format after the header, using each length to slice out the value. It rebuilds the record
 * only when the log type matches, exactly thirteen fields are found and the numeric, enum and date
 * fields parse; otherwise it returns null. Field order in both methods must stay in step.
 */
using System.Globalization;
using System.Text;

namespace CalneRel.Core.Audit;

public sealed record AuditChainRecoveryMarker
{
    public const string LogType = "CHAIN_RECOVERY";

    private const string Header = "TELRADOR-CHAIN-RECOVERY|1";

    public AuditChainRecoveryCause Cause { get; init; }
    public long MissingFromSeq { get; init; }
    public long MissingToSeq { get; init; }
    public string LinkedToHash { get; init; } = "";
    public long AnchorSeq { get; init; }
    public string AnchorHash { get; init; } = "";
    public long? PendingSeq { get; init; }
    public string? PendingHash { get; init; }
    public long TableHeadSeq { get; init; }
    public string TableHeadHash { get; init; } = "";
    public string OperatorId { get; init; } = "";
    public string Reason { get; init; } = "";
    public DateTime RecordedAtUtc { get; init; }

    public string ToCanonicalText()
    {
        string Num(long value) => value.ToString(CultureInfo.InvariantCulture);

        // Each Field call appends after the header; for example a Reason of "a|b" is written as
        // "|3:a|b", and the length keeps the inner pipe from splitting the field.
        var sb = new StringBuilder(Header);
        Field(sb, Cause.ToString());
        Field(sb, Num(MissingFromSeq));
        Field(sb, Num(MissingToSeq));
        Field(sb, LinkedToHash ?? "");
        Field(sb, Num(AnchorSeq));
        Field(sb, AnchorHash ?? "");
        // A null PendingSeq becomes an empty field, which TryParse turns back into null.
        Field(sb, PendingSeq is { } p ? Num(p) : "");
        Field(sb, PendingHash ?? "");
        Field(sb, Num(TableHeadSeq));
        Field(sb, TableHeadHash ?? "");
        Field(sb, OperatorId ?? "");
        Field(sb, Reason ?? "");
        // The round-trip "O" format is read back with RoundtripKind, so the DateTime Kind is kept.
        Field(sb, RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Returns null for any record that is not a well-formed v1 marker.
    /// </summary>
    public static AuditChainRecoveryMarker? TryParse(string logType, string? details)
    {
        static long Num(string value) =>
            long.Parse(value, CultureInfo.InvariantCulture);

        if (!string.Equals(logType, LogType, StringComparison.Ordinal)) return null;
        if (details is null || !details.StartsWith(Header, StringComparison.Ordinal)) return null;

        var fields = new List<string>();
        int index = Header.Length;
        while (index < details.Length)
        {
            // Each field must start right where the last one ended, so stray characters between
            // fields or after the last one reject the whole record.
            if (details[index] != '|') return null;

            int colon = details.IndexOf(':', index + 1);
            if (colon < 0) return null;

            // NumberStyles.None allows only digits, so a sign or whitespace in the length prefix
            // rejects the record.
            if (!int.TryParse(
                    details.AsSpan(index + 1, colon - index - 1),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var length)) return null;

            int start = colon + 1;
            // A length that runs past the end of the text means the record is truncated.
            if (start + length > details.Length) return null;

            fields.Add(details[start..(start + length)]);
            index = start + length;
        }

        // Thirteen is the number of fields ToCanonicalText writes, read back by position in the
        // same order.
        if (fields.Count != 13) return null;
        if (!Enum.TryParse<AuditChainRecoveryCause>(fields[0], out var cause)) return null;

        try
        {
            return new AuditChainRecoveryMarker
            {
                Cause = cause,
                MissingFromSeq = Num(fields[1]),
                MissingToSeq = Num(fields[2]),
                LinkedToHash = fields[3],
                AnchorSeq = Num(fields[4]),
                AnchorHash = fields[5],
                PendingSeq = fields[6].Length == 0 ? null : Num(fields[6]),
                PendingHash = fields[7].Length == 0 ? null : fields[7],
                TableHeadSeq = Num(fields[8]),
                TableHeadHash = fields[9],
                OperatorId = fields[10],
                Reason = fields[11],
                RecordedAtUtc = DateTime.Parse(
                    fields[12], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static void Field(StringBuilder target, string value) =>
        target.Append('|').Append(value.Length.ToString(CultureInfo.InvariantCulture))
              .Append(':').Append(value);
}
