using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Audit;

/// <summary>
/// The pure tamper-evidence fingerprint for local fiscal audit logs.
/// </summary>
/// <remarks>
/// Kept free of EF, <c>DbContext</c>, and the UI so it is unit-testable
/// without a database.
///
/// This is a pure, deterministic function of its inputs:
/// it never reads <c>DateTime.Now</c>, a device id, or an amount formatting
/// culture (<see cref="CultureInfo.InvariantCulture"
/// /> is used explicitly) — a given event is fingerprinted identically no
/// matter where or when it is computed.
/// </remarks>
public static class FiscalAuditLogHash
{
    /// Unit Separator -- used instead of a comma so a `details`,
    /// `transaction_number`, or `log_type` value that itself contains a
    /// comma cannot forge a field-boundary collision between two
    /// distinct events.
    private const char Separator = '\u001F';
    /// <summary>
    /// AuditChainRow takes its default ChainVersion from this constant, so changing it changes the
    /// recompute of every row that relies on that default.
    /// </summary>
    public const int CurrentChainVersion = 3;
    public const int CurrentVersion = 3;

    /// <summary>
    /// Only Ticks are hashed, so two timestamps that differ only in Kind fingerprint alike. Null
    /// and empty fields also hash identically here.
    /// </summary>
    public static string Compute(
        string logType,
        DateTime timestamp,
        string? username,
        string? transactionNumber,
        decimal? amount,
        string? details)
    {
        // Element ORDER is the fingerprint.
        var values = string.Join(
            Separator,
            logType ?? string.Empty,
            timestamp.Ticks.ToString(CultureInfo.InvariantCulture),
            username ?? string.Empty,
            transactionNumber ?? string.Empty,
            amount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            details ?? string.Empty);
        // SHA-256 gives 32 bytes, which is always 44 Base64 characters.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(values)));
    }

    /// <summary>
    /// The persisted-chain fingerprint. Binds linkage material only: the
    /// chain version (<paramref name="chainVersion"/>), the chain position
    /// (<paramref name="seq"/>), the event fingerprint
    /// (<paramref name="contentHash"/>), and the previous fingerprint
    /// (<paramref name="previousHash"/>), each as one length-prefixed token
    /// in that order.
    ///
    /// Deliberately a separate function from <see cref="Compute" />:
    /// <see cref="Compute" /> fingerprints an EVENT's own fields; this
    /// fingerprints CHAIN POSITION, so an audit-log row cannot be deleted,
    /// replayed, or silently substituted without breaking the chain.
    /// The recompute formats <paramref name="seq"/> with
    /// <see cref="CultureInfo.InvariantCulture"/> so a fingerprint always
    /// reproduces byte-for-byte. A missing hash counts as empty.
    /// </summary>
    public static string ComputeChained(
        int chainVersion,
        long seq,
        string? contentHash,
        string? previousHash)
    {
        // Each token is "|length:value". Example: version 3 and seq 12 start the input as
        // "|1:3|2:12", followed by the content and previous hashes.
        var values = new StringBuilder();
        AppendChainFramed(values, chainVersion.ToString(CultureInfo.InvariantCulture));
        AppendChainFramed(values, seq.ToString(CultureInfo.InvariantCulture));
        AppendChainFramed(values, contentHash ?? string.Empty);
        AppendChainFramed(values, previousHash ?? string.Empty);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(values.ToString())));
    }

    /// <summary>
    /// Appends one chain framing token — U+007C, the value's length in
    /// invariant digits, ':' and the value — to a chain-input builder.
    /// A null value is framed as empty. Length-prefixing means that
    /// concatenating adjacent fields differently can never produce the
    /// same input.
    /// </summary>
    internal static void AppendFramed(StringBuilder target, string? value)
    {
        // Null and empty both frame as "|0:", so the fingerprint cannot tell them apart.
        var normalized = value ?? string.Empty;
        // The length counts UTF-16 chars, not UTF-8 bytes. Both sides count the same way, so
        // boundaries stay unambiguous. Example: "ab" becomes "|2:ab".
        target.Append('|')
            .Append(normalized.Length.ToString(CultureInfo.InvariantCulture))
            .Append(':')
            .Append(normalized);
    }

    /// <summary>
    /// The v3 fingerprint: SHA-256 (Base64) over every field of
    /// <see cref="AuditHashInput"/>, each as one
    /// <see cref="AppendFramed(StringBuilder, string)"/> token in this
    /// order: Version, LogType, TimestampTicks, Details, UserId, Username,
    /// TransactionNumber, Amount, FiscalNumber, OperatorId, ErrorCode,
    /// ErrorMessage, ErrorContext, IpAddress, Success, SessionId,
    /// ModificationType, AffectedTable, RecordId, OldValues, NewValues,
    /// DeviceId, DeviceOperation, AdditionalData.
    ///
    /// Numbers, amounts and booleans are formatted with the invariant
    /// culture; a missing value is framed as empty.
    /// </summary>
    public static string ComputeV3(AuditHashInput input)
    {
        // Null input throws rather than fingerprinting as an all-empty event.
        ArgumentNullException.ThrowIfNull(input);

        var values = new StringBuilder();
        AppendFramed(values, input.Version.ToString(CultureInfo.InvariantCulture));
        AppendFramed(values, input.LogType);
        AppendFramed(values, input.TimestampTicks.ToString(CultureInfo.InvariantCulture));
        AppendFramed(values, input.Details);
        AppendFramed(values, input.UserId);
        AppendFramed(values, input.Username);
        AppendFramed(values, input.TransactionNumber);
        // Invariant decimal formatting keeps the stored scale, so 1.50m gives "1.50" and a
        // different fingerprint from 1.5m.
        AppendFramed(values, input.Amount?.ToString(CultureInfo.InvariantCulture));
        AppendFramed(values, input.FiscalNumber);
        AppendFramed(values, input.OperatorId);
        AppendFramed(values, input.ErrorCode);
        AppendFramed(values, input.ErrorMessage);
        AppendFramed(values, input.ErrorContext);
        AppendFramed(values, input.IpAddress);
        // A bool formats as "True" or "False". A null Success frames as empty, which stays
        // distinct from False.
        AppendFramed(values, input.Success?.ToString(CultureInfo.InvariantCulture));
        AppendFramed(values, input.SessionId);
        AppendFramed(values, input.ModificationType);
        AppendFramed(values, input.AffectedTable);
        AppendFramed(values, input.RecordId);
        AppendFramed(values, input.OldValues);
        AppendFramed(values, input.NewValues);
        AppendFramed(values, input.DeviceId);
        AppendFramed(values, input.DeviceOperation);
        AppendFramed(values, input.AdditionalData);

        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(values.ToString())));
    }

    /// <summary>
    /// The v2 fingerprint: SHA-256 (Base64) over the same fields and order
    /// as <see cref="ComputeV3"/>, joined with the U+001F Unit Separator
    /// instead of length-prefixed tokens.
    /// </summary>
    public static string ComputeV2(AuditHashInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Unlike v3, these field boundaries depend on no value containing U+001F itself.
        var values = string.Join(
            Separator,
            input.Version.ToString(CultureInfo.InvariantCulture),
            input.LogType ?? string.Empty,
            input.TimestampTicks.ToString(CultureInfo.InvariantCulture),
            input.Details ?? string.Empty,
            input.UserId ?? string.Empty,
            input.Username ?? string.Empty,
            input.TransactionNumber ?? string.Empty,
            input.Amount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            input.FiscalNumber ?? string.Empty,
            input.OperatorId ?? string.Empty,
            input.ErrorCode ?? string.Empty,
            input.ErrorMessage ?? string.Empty,
            input.ErrorContext ?? string.Empty,
            input.IpAddress ?? string.Empty,
            input.Success?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            input.SessionId ?? string.Empty,
            input.ModificationType ?? string.Empty,
            input.AffectedTable ?? string.Empty,
            input.RecordId ?? string.Empty,
            input.OldValues ?? string.Empty,
            input.NewValues ?? string.Empty,
            input.DeviceId ?? string.Empty,
            input.DeviceOperation ?? string.Empty,
            input.AdditionalData ?? string.Empty);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(values)));
    }

    /// <summary>
    /// The framing token used by <see cref="ComputeChained"/>; the value
    /// must not be null.
    /// </summary>
    internal static void AppendChainFramed(StringBuilder target, string value) =>
        target.Append('|').Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
}
