using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CalneRel.Core.Connector;

namespace CalneRel.Core.Ipc;

/// <summary>A reported result row as the frame carries it.</summary>
public sealed record SalesAgentResultRow(string MessageId, long Revision, string ResultJson);

/// <summary>What one lookup came back with, and the row when there is one.</summary>
public sealed record SalesAgentResultResponse(SalesAgentResultLookup Outcome, SalesAgentResultRow? Row);

/// <summary>
/// Answers a capability's one question about a request it handed off: what did the
/// connector report about it. A request with no reported result comes back as
/// "no result yet".
/// </summary>
public static class SalesAgentResultQuery
{
    /// <summary>The path segment that makes the frame a query rather than a command.</summary>
    public static IReadOnlyList<string> QueryablePathSegments { get; } =
        new[] { "fiscal-requests", "fiscal-results" };

    /// <summary>The fields a row is returned with.</summary>
    public static IReadOnlyList<string> Columns { get; } =
        new[] { "message_id", "revision", "result_json" };

    /// <summary>Column names. They must match what the row declares and what the reporter reads.</summary>
    public const string ColumnMessageId  = "message_id";
    public const string ColumnRevision   = "revision";     // the reported row's INTEGER ordinal
    public const string ColumnResultJson = "result_json";

    /// <summary>
    /// The request a query names, or null when the request is not a query or the
    /// path does not name one. The message id must be a uuid in its hyphenated form.
    /// </summary>
    public static string? MessageIdFrom(IReadOnlyList<string>? pathSegments)
    {
        // Exactly path plus id; a longer tail is no query.
        if (pathSegments == null || pathSegments.Count != 2) return null;
        // The first segment must match one of the queryable paths exactly and case-sensitively, so
        // "Fiscal-Requests" names no query.
        if (!Array.Exists(QueryablePathSegments.ToArray(),
                          segment => string.Equals(segment, pathSegments[0],
                                                   StringComparison.Ordinal)))
            return null;

        // A null id segment becomes empty and fails the uuid check below instead of throwing;
        // surrounding spaces are trimmed before the check.
        var candidate = (pathSegments[1] ?? string.Empty).Trim();
        // The id must BE a uuid, not merely end in one: a longer string with a
        // uuid at its end is not this query's id and must come back unanswerable.
        if (!Guid.TryParseExact(candidate, "D", out _)) return null;
        return candidate;
    }

    /// <summary>
    /// The id is used as given, so the caller must pass an id already checked by MessageIdFrom to
    /// keep the name inside its folder.
    /// </summary>
    public static string ResultFileName(string messageId) => messageId + ".result.json";

    /// <summary>
    /// The capability's decision, from an authorization and the one named row.
    /// An unauthorized question or a missing id is refused; a request with no
    /// usable result is "no result yet".
    /// </summary>
    public static SalesAgentResultResponse Decide(
        SalesAgentAuthorizationResult authorization,
        string? messageId,
        Func<string, string?> readResultJson)
    {
        ArgumentNullException.ThrowIfNull(readResultJson);
        // Refusal is decided before the reader is called, so an unauthorized caller never causes a
        // read.
        if (authorization != SalesAgentAuthorizationResult.Allowed || messageId == null)
            return new(SalesAgentResultLookup.Refused, null);

        var raw = readResultJson(messageId);
        // Null, empty or whitespace-only text all count as no result yet, never as an empty
        // result.
        if (string.IsNullOrWhiteSpace(raw))
            return new(SalesAgentResultLookup.NotYetAvailable, null);

        // The ordinal the connector assigned is read from the result record itself.
        long revision;
        try
        {
            // A record that parses to null reports revision 0, the same as one whose JSON does not
            // parse.
            revision = ConnectorResultCodec.Deserialize(raw)?.Revision ?? 0L;
        }
        catch (JsonException)
        {
            revision = 0L;  // unparseable ordinal: the result is still returned, with revision 0
        }

        return new(SalesAgentResultLookup.Available,
                   new SalesAgentResultRow(messageId, revision, raw));
    }
}
