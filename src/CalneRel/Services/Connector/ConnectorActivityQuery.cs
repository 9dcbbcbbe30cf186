/*
 * Builds parameterized SQL that reads the connector's inbox history, filtered and paged by a
 * keyset cursor. ConnectorActivityFilter holds optional criteria. BuildPage writes the cursor
 * predicate first, AppendFilters appends one AND clause per criterion, and AppendStatePredicate
 * turns a health state into conditions on ProcessingState, LastErrorCode and the joined
 * SubmissionState. Each clause adds its arguments in the same order as its ? placeholders, so the
 * Args array must stay aligned with the SQL text.
 */
using System.Text;

namespace CalneRel.Services.Connector;

/// <summary>
/// Filtre de l'historique du traitement du connecteur. L'historique se lit sur IntegrationInbox
/// joint à ``"Transaction"`` (SubmissionState).
/// </summary>
public sealed record ConnectorActivityFilter
{
    /// <summary>Opération exacte, ou null.</summary>
    public string? Operation { get; init; }

    /// <summary>État : Accepted|Processing|Failed|Rejected|Completed|Offline|ManualReview.</summary>
    public ConnectorHealthState? State { get; init; }

    /// <summary>Sous-chaîne (insensible à la casse) sur SourceSystem / SourceInstanceId / SourceDocumentId.</summary>
    public string? SourceContains { get; init; }

    /// <summary>Sous-chaîne (insensible à la casse) sur SourceDocumentId / MessageId.</summary>
    public string? DocumentOrMessageContains { get; init; }

    /// <summary>Bornes ReceivedAtUtc (ticks) : from inclusif, to exclusif.</summary>
    public long? FromTicks { get; init; }
    public long? ToTicks { get; init; }

    /// <summary>
    /// Whitespace-only strings count as unset here, just as AppendFilters skips them.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Operation)
        && State is null
        && string.IsNullOrWhiteSpace(SourceContains)
        && string.IsNullOrWhiteSpace(DocumentOrMessageContains)
        && FromTicks is null && ToTicks is null;
}

/// <summary>Générateur des statements paramétrés de l'historique, paginés par curseur
/// (ReceivedAtUtc, Id).</summary>
public static class ConnectorActivityQuery
{
    /// <summary>
    /// The LEFT JOIN keeps inbox rows that have no transaction, and their TransactionNumber and
    /// SubmissionState come back null. Transaction is quoted because it is an SQL keyword.
    /// </summary>
    private const string BaseSelect =
        """
        SELECT i.Id AS Id, i.Operation AS Operation, i.SourceSystem AS SourceSystem,
                             i.SourceInstanceId AS SourceInstanceId, i.SourceDocumentId AS SourceDocumentId,
                             i.MessageId AS MessageId, i.ProcessingState AS ProcessingState,
                             i.ReceivedAtUtc AS ReceivedAtUtc, i.CompletedAtUtc AS CompletedAtUtc,
                             i.LastErrorCode AS LastErrorCode, i.LastErrorMessage AS LastErrorMessage,
                             t.TransactionNumber AS TransactionNumber, t.SubmissionState AS SubmissionState
                      FROM IntegrationInbox i
                      LEFT JOIN "Transaction" t ON t.IntegrationInboxId = i.Id
        """;

    /// <summary>Plage par défaut = les 7 derniers jours, aujourd'hui inclus.</summary>
    public static (DateTime fromLocalDate, DateTime toLocalDate) DefaultRange(DateTime today, int days = 7)
    {
        // The time of day is dropped. With days = 7, the range runs from six days before today up
        // to today. Any days value of zero or less is clamped to 1, which gives from = to = today.
        var d = today.Date;
        return (d.AddDays(-(Math.Max(1, days) - 1)), d);
    }

    /// <summary>Page keyset : strictement après le curseur (beforeReceivedTicks, beforeId),
    /// ordonnée par ReceivedAtUtc DESC, Id DESC.</summary>
    public static (string Sql, object?[] Args) BuildPage(
        ConnectorActivityFilter? filter, int limit, long beforeReceivedTicks, int beforeId)
    {
        // A limit of zero or less falls back to 20. There is no upper cap.
        if (limit <= 0) limit = 20;
        var args = new List<object?>();
        var where = new StringBuilder();
        where.Append("(i.ReceivedAtUtc < ? OR (i.ReceivedAtUtc = ? AND i.Id < ?))");
        args.Add(beforeReceivedTicks);
        args.Add(beforeReceivedTicks);
        args.Add(beforeId);
        // Filters come after the cursor arguments and before the limit, which matches their
        // placeholder order in the final statement.
        AppendFilters(filter, where, args);
        var sql = $"""
            {BaseSelect} WHERE {where} ORDER BY i.ReceivedAtUtc DESC, i.Id DESC LIMIT ?
            """;
        // Added last because LIMIT ? is the last placeholder in the statement.
        args.Add(limit);
        return (sql, args.ToArray());
    }

    private static void AppendFilters(ConnectorActivityFilter? filter, StringBuilder where, List<object?> args)
    {
        // With no filter, only the cursor predicate and the limit apply.
        if (filter is null) return;
        if (!string.IsNullOrWhiteSpace(filter.Operation))
        {
            where.Append(" AND i.Operation = ?");
            // The stored column is compared exactly, so only rows whose Operation is stored in
            // upper case can match.
            args.Add(filter.Operation.Trim().ToUpperInvariant());
        }
        if (filter.State is { } state)
        {
            AppendStatePredicate(state, where, args);
        }
        if (!string.IsNullOrWhiteSpace(filter.SourceContains))
        {
            // Lower-casing both the needle and the column with instr gives a case-insensitive
            // substring test. The needle is bound three times, once per column.
            var needle = filter.SourceContains.Trim().ToLowerInvariant();
            where.Append(" AND (instr(lower(i.SourceSystem), ?) > 0 OR instr(lower(i.SourceInstanceId), ?) > 0 OR instr(lower(i.SourceDocumentId), ?) > 0)");
            args.Add(needle); args.Add(needle); args.Add(needle);
        }
        if (!string.IsNullOrWhiteSpace(filter.DocumentOrMessageContains))
        {
            var needle = filter.DocumentOrMessageContains.Trim().ToLowerInvariant();
            where.Append(" AND (instr(lower(i.SourceDocumentId), ?) > 0 OR instr(lower(i.MessageId), ?) > 0)");
            args.Add(needle); args.Add(needle);
        }
        // From is inclusive and To is exclusive. Both are ANDed with the cursor, so they narrow
        // the page and do not replace it.
        if (filter.FromTicks is { } from) { where.Append(" AND i.ReceivedAtUtc >= ?"); args.Add(from); }
        if (filter.ToTicks is { } to) { where.Append(" AND i.ReceivedAtUtc < ?"); args.Add(to); }
    }

    /// <summary>Prédicats par état : Failed = Failed sauf ATK_REJECTED ; Rejected = ATK_REJECTED ou
    /// Completed avec SubmissionState Rejected ; Completed exclut NotSent/SentUnconfirmed/Rejected,
    /// couverts par Offline / ManualReview / Rejected.</summary>
    private static void AppendStatePredicate(ConnectorHealthState state, StringBuilder where, List<object?> args)
    {
        switch (state)
        {
            case ConnectorHealthState.Accepted:
                where.Append(" AND i.ProcessingState = ?"); args.Add("Received"); break;
            case ConnectorHealthState.Processing:
                where.Append(" AND i.ProcessingState = ?"); args.Add("Claimed"); break;
            // The IS NULL branch is needed because <> against a NULL error code yields NULL, which
            // would drop failed rows that have no code.
            case ConnectorHealthState.Failed:
                where.Append(" AND i.ProcessingState = ? AND (i.LastErrorCode IS NULL OR i.LastErrorCode <> ?)");
                args.Add("Failed"); args.Add("ATK_REJECTED"); break;
            case ConnectorHealthState.Rejected:
                where.Append(" AND ((i.ProcessingState = ? AND i.LastErrorCode = ?) OR (i.ProcessingState = ? AND t.SubmissionState = ?))");
                args.Add("Failed"); args.Add("ATK_REJECTED"); args.Add("Completed"); args.Add("Rejected"); break;
            // SubmissionState IS NULL keeps completed rows without a transaction, because NOT IN
            // on NULL would exclude them.
            case ConnectorHealthState.Completed:
                where.Append(" AND i.ProcessingState = ? AND (t.SubmissionState IS NULL OR t.SubmissionState NOT IN (?, ?, ?))");
                args.Add("Completed"); args.Add("NotSent"); args.Add("SentUnconfirmed"); args.Add("Rejected"); break;
            // These states need a joined transaction, because t.SubmissionState = ? is never true
            // on the NULLs a missing join yields.
            case ConnectorHealthState.Offline:
                where.Append(" AND i.ProcessingState = ? AND t.SubmissionState = ?");
                args.Add("Completed"); args.Add("NotSent"); break;
            case ConnectorHealthState.ManualReview:
                where.Append(" AND i.ProcessingState = ? AND t.SubmissionState = ?");
                args.Add("Completed"); args.Add("SentUnconfirmed"); break;
            // An unrecognized state matches no rows instead of silently leaving state unfiltered.
            default:
                where.Append(" AND 1 = 0"); break;
        }
    }
}
