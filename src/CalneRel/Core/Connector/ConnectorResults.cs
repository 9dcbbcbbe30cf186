/*
 * Defines the records carried in a connector result, the status tokens grouped into one set per
 * field, and a JSON codec for ConnectorResultV1. Serialize writes camelCase names and keeps null
 * properties. ContentSha256Hex builds on Serialize: it hashes a copy with Revision and UpdatedAt
 * reset, so the hash changes only when the content changes. FormatUtc renders timestamps and
 * refuses any DateTime whose Kind is not Utc.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Connector;

public sealed record ConnectorResultPrinting
{
    public string? Status { get; init; }
    public bool? PdfAvailable { get; init; }
}

public sealed record ConnectorResultError
{
    public string? Code { get; init; }
    public string? Message { get; init; }
}

public sealed record ConnectorResultCatalogAction
{
    public string? Kind { get; init; }
    public string? LineId { get; init; }
    public string? Code { get; init; }
    public string? Detail { get; init; }
}

/// <summary>Status tokens used in connector results.</summary>
public static class ConnectorResultStatuses
{
    public const string Accepted = "ACCEPTED";
    public const string RejectedValidation = "REJECTED_VALIDATION";
    public const string Conflict = "CONFLICT";

    public const string ProcessingPending = "PENDING";
    public const string Processing = "PROCESSING";
    public const string ProcessingCompleted = "COMPLETED";
    public const string ProcessingFailed = "FAILED";
    public const string ProcessingNone = "NONE";

    public const string FiscalNotSent = "NOT_SENT";
    public const string FiscalSentUnconfirmed = "SENT_UNCONFIRMED";
    public const string FiscalConfirmed = "CONFIRMED";
    public const string FiscalRejected = "REJECTED";
    /// <summary>
    /// Same string as Conflict, so a bare "CONFLICT" does not say which field it came from. Check
    /// it against the set for that field.
    /// </summary>
    public const string FiscalConflict = "CONFLICT";

    public const string Printed = "PRINTED";
    public const string PrintFailed = "PRINT_FAILED";
    public const string NotPrinted = "NOT_PRINTED";
    public const string PrintUnknown = "UNKNOWN";

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive: "accepted" is not a member of this set.
    /// </summary>
    public static readonly IReadOnlySet<string> AcceptanceTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        Accepted, RejectedValidation, Conflict
    };
    public static readonly IReadOnlySet<string> ProcessingTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        ProcessingPending, Processing, ProcessingCompleted, ProcessingFailed, ProcessingNone
    };
    public static readonly IReadOnlySet<string> FiscalTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        FiscalNotSent, FiscalSentUnconfirmed, FiscalConfirmed, FiscalRejected, FiscalConflict
    };
    public static readonly IReadOnlySet<string> PrintTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        Printed, PrintFailed, NotPrinted, PrintUnknown
    };
}

/// <summary>Deterministic single-result JSON codec (camelCase, null fields written).</summary>
public static class ConnectorResultCodec
{
    /// <summary>
    /// With case-insensitive matching off, deserializing only binds properties spelled exactly in
    /// camelCase. Never-ignore writes null fields as null, so every encoding has the same set of
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    public static string Serialize(ConnectorResultV1 result)
    {
        // Property declaration order is fixed, so the encoding is reproducible.
        return JsonSerializer.Serialize(result, Options);
    }

    /// <summary>
    /// Returns null when the input is the JSON literal null. Malformed JSON throws rather than
    /// returning null.
    /// </summary>
    public static ConnectorResultV1? Deserialize(string json)
    {
        return JsonSerializer.Deserialize<ConnectorResultV1>(json, Options);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the encoding of the result, with the revision reset to zero
    /// and the update timestamp cleared, so that only content changes alter the hash.
    /// </summary>
    public static string ContentSha256Hex(ConnectorResultV1 result)
    {
        // Two results that differ only in Revision (3 versus 4) or in UpdatedAt serialize
        // identically here, so they get the same hash.
        var canonical = result with { Revision = 0, UpdatedAt = null };
        var bytes = System.Text.Encoding.UTF8.GetBytes(Serialize(canonical));
        // ToHexString produces uppercase hex, so it is lowered to 64 lowercase characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Fractional seconds are dropped from the output. A Local or Unspecified Kind throws instead
    /// of being converted to UTC.
    /// </summary>
    public static string FormatUtc(DateTime utc)
    {
        return utc.Kind == DateTimeKind.Utc
            ? utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)
            : throw new ArgumentException("Timestamp must have DateTimeKind.Utc.", nameof(utc));
    }
}
