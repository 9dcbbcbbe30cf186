/*
 * Checks a correction command before it is processed. ValidateEnvelope checks the shared envelope
 * fields, and ValidateReturnQuantity checks one quantity string. Both append ValidationError
 * entries to a list the caller owns and never clear it, so one pass can gather every problem. Most
 * fields are checked for missing first, then malformed. Operation, currency and resultMode are
 * trimmed and uppercased before comparison, while schemaVersion must match exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalneRel.Core.Connector;

internal static class CorrectionValidation
{
    /// <summary>
    /// operation is uppercased before the ordinal comparison, so expectedOperation must be passed
    /// in uppercase or it never matches. errors must not be null.
    /// </summary>
    public static void ValidateEnvelope(
        string expectedOperation,
        string schemaVersion,
        string? messageId,
        string? createdAt,
        string? operation,
        string? currency,
        CommandSource? source,
        CommandSource? originalSource,
        CommandOperator? op,
        string? reason,
        string? resultMode,
        List<ValidationError> errors)
    {
        // schemaVersion is not trimmed, so " 1.0" is rejected.
        if (!string.Equals(schemaVersion, "1.0", StringComparison.Ordinal))
        {
            errors.Add(new ValidationError(
                "SCHEMA_VERSION_UNSUPPORTED",
                "schemaVersion must be \"1.0\".",
                "schemaVersion"));
        }

        if (IsBlank(messageId))
        {
            errors.Add(new ValidationError("MESSAGE_ID_MISSING", "messageId is required.", "messageId"));
        }
        else if (!Guid.TryParseExact(messageId!.Trim(), "D", out var guid) || guid == Guid.Empty)
        {
            // The "D" format needs 32 hex digits in hyphenated groups with no braces. Guid.Empty
            // parses but is still rejected.
            errors.Add(new ValidationError(
                "MESSAGE_ID_INVALID",
                "messageId must be a canonical hyphenated, non-zero UUID.",
                "messageId"));
        }

        if (IsBlank(createdAt))
        {
            errors.Add(new ValidationError("CREATED_AT_MISSING", "createdAt is required.", "createdAt"));
        }
        else if (!IsIso8601Utc(createdAt!))
        {
            // The value is only trimmed before parsing, and any offset other than zero fails even
            // when the text is well-formed.
            errors.Add(new ValidationError(
                "CREATED_AT_INVALID",
                "createdAt must be an ISO-8601 UTC timestamp (…Z).",
                "createdAt"));
        }

        // Trimming first means an all-whitespace operation becomes empty and is reported as
        // missing, and " sale " is compared as "SALE".
        var normalizedOperation = operation?.Trim().ToUpperInvariant();
        if (IsBlank(normalizedOperation))
        {
            errors.Add(new ValidationError("OPERATION_MISSING", "operation is required.", "operation"));
        }
        else if (!string.Equals(normalizedOperation, expectedOperation, StringComparison.Ordinal))
        {
            // The message echoes the raw value as sent, not the normalized one.
            errors.Add(new ValidationError(
                "OPERATION_UNSUPPORTED",
                $"operation '{operation}' is not valid here (expected {expectedOperation}).",
                "operation"));
        }

        if (IsBlank(currency))
        {
            errors.Add(new ValidationError("CURRENCY_MISSING", "currency is required.", "currency"));
        }
        else if (!ConnectorContract.Currencies.Contains(currency!.Trim().ToUpperInvariant()))
        {
            // A padded or lowercase code passes when its trimmed, uppercased form is in
            // ConnectorContract.Currencies.
            errors.Add(new ValidationError(
                "CURRENCY_UNSUPPORTED",
                $"currency '{currency}' is not supported in v1 (EUR only).",
                "currency"));
        }

        // Each field is checked on its own, so a null source yields all three MISSING errors.
        if (IsBlank(source?.System)) errors.Add(new ValidationError("SOURCE_SYSTEM_MISSING", "source.system is required.", "source.system"));
        if (IsBlank(source?.InstanceId)) errors.Add(new ValidationError("SOURCE_INSTANCE_MISSING", "source.instanceId is required.", "source.instanceId"));
        if (IsBlank(source?.DocumentId)) errors.Add(new ValidationError("SOURCE_DOCUMENT_MISSING", "source.documentId is required.", "source.documentId"));

        // originalSource follows the same rule: a null object gives three errors.
        if (IsBlank(originalSource?.System)) errors.Add(new ValidationError("ORIGINAL_SOURCE_SYSTEM_MISSING", "originalSource.system is required.", "originalSource.system"));
        if (IsBlank(originalSource?.InstanceId)) errors.Add(new ValidationError("ORIGINAL_SOURCE_INSTANCE_MISSING", "originalSource.instanceId is required.", "originalSource.instanceId"));
        if (IsBlank(originalSource?.DocumentId)) errors.Add(new ValidationError("ORIGINAL_SOURCE_DOCUMENT_MISSING", "originalSource.documentId is required.", "originalSource.documentId"));

        if (IsBlank(op?.Id)) errors.Add(new ValidationError("OPERATOR_ID_MISSING", "operator.id is required.", "operator.id"));
        if (IsBlank(op?.DisplayName)) errors.Add(new ValidationError("OPERATOR_NAME_MISSING", "operator.displayName is required.", "operator.displayName"));
        if (IsBlank(reason)) errors.Add(new ValidationError("REASON_MISSING", "reason is required.", "reason"));

        // resultMode is optional. Blank skips the check, and any other value must be in
        // ConnectorContract.ResultModes after trimming and uppercasing.
        if (!IsBlank(resultMode) && !ConnectorContract.ResultModes.Contains(resultMode!.Trim().ToUpperInvariant()))
        {
            errors.Add(new ValidationError(
                "RESULT_MODE_UNKNOWN",
                $"resultMode '{resultMode}' is not a known mode.",
                "resultMode"));
        }
    }

    /// <summary>
    /// Returns at the first failing check, so each quantity adds at most one error. path goes into
    /// the error so the caller can say which line it refers to.
    /// </summary>
    public static void ValidateReturnQuantity(string? raw, string path, List<ValidationError> errors)
    {
        if (IsBlank(raw))
        {
            errors.Add(new ValidationError("RETURN_QUANTITY_MISSING", "returnedQuantity is required.", path));
            return;
        }

        if (!TryDecimal(raw!, out var q))
        {
            errors.Add(new ValidationError("RETURN_QUANTITY_MALFORMED", "returnedQuantity is not a valid decimal.", path));
            return;
        }

        // The parse allows a leading sign, so "-1" gets this far and is rejected here along with
        // zero.
        if (q <= 0m)
        {
            errors.Add(new ValidationError("RETURN_QUANTITY_NOT_POSITIVE", "returnedQuantity must be greater than zero.", path));
            return;
        }

        // 1.23456 rounds to 1.2346, which differs, so it is an error. "1.50000" rounds to 1.5000,
        // which compares equal because decimal equality ignores scale, so trailing zeros pass.
        if (decimal.Round(q, 4) != q)
        {
            errors.Add(new ValidationError("RETURN_QUANTITY_PRECISION", "returnedQuantity exceeds 4 decimal places.", path));
        }
    }

    /// <summary>Null, empty or whitespace-only.</summary>
    public static bool IsBlank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Thousands separators and exponents are not allowed, so "1,5" and "1e3" fail. Surrounding
    /// whitespace is trimmed first.
    /// </summary>
    private static bool TryDecimal(string raw, out decimal value) =>
        decimal.TryParse(
            (raw ?? string.Empty).Trim(),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);

    private static bool IsIso8601Utc(string s)
    {
        // The first two formats take a literal Z, with or without a fraction of up to seven
        // digits. The last two take a numeric offset instead.
        var formats = new[]
        {
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:sszzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"
        };
        // AssumeUniversal gives the literal-Z forms offset zero. An explicit "+02:00" parses but
        // fails the offset test, while "+00:00" passes.
        return DateTimeOffset.TryParseExact(
                   s.Trim(),
                   formats,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal,
                   out var dt)
            && dt.Offset == TimeSpan.Zero;
    }
}
