/*
 * Decides which table changes reach the audit log and prepares their text. ShouldMirror filters
 * changes by table and action, and BuildDetails turns the same inputs into a short label.
 * SerializeRedacted converts a value to a JSON tree and rebuilds it through RedactElement, which
 * hides anything under a sensitive property name or any string that looks like PEM key or
 * certificate text. BuildAdditionalData wraps the pieces in one JSON object. Both serialisers cut
 * their output with Clamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CalneRel.Core.Audit
{
    /// <summary>
    /// Projects table changes into audit rows: decides which changes are mirrored, and serialises their values with
    /// sensitive fields and key material redacted and the result clamped to a fixed length.
    /// </summary>
    public static class AuditActionProjection
    {
        public const string Redacted = "[REDACTED]";
        /// <summary>
        /// Clamp adds "..." after the cut, so clamped text can reach 4003 characters: a
        /// 5000-character string becomes its first 4000 characters plus the three dots.
        /// </summary>
        public const int MaxSerializedChars = 4000;

        /// <summary>
        /// These fragments are matched as substrings, not whole names. Hyphens and underscores are
        /// removed before comparing, so "private_key" and "private-key" both match as "privatekey".
        /// </summary>
        private static readonly string[] SensitiveNameFragments =
        {
            "password", "passphrase", "otp", "onetimecode", "one_time_code", "recoverycode", "recovery_code",
            "token", "secret", "privatekey", "private_key", "private-key", "apikey", "api_key", "api-token",
            "dbkey", "archivekey", "salt", "hash", "pem", "certificatepem", "connectionstring", "authorization",
            "keypem"
        };

        /// <summary>Item rows and transaction creation are not mirrored, nor is a change without table or action.</summary>
        public static bool ShouldMirror(string? tableName, string? action)
        {
            var table = (tableName ?? string.Empty).Trim();
            var verb = (action ?? string.Empty).Trim();

            // Both comparisons ignore case and run after trimming, so " transactionitems " is
            // skipped for every action.
            if (table.Equals("TransactionItems", StringComparison.OrdinalIgnoreCase)) return false;
            if (table.Equals("Transactions", StringComparison.OrdinalIgnoreCase)
                && verb.Equals("CREATE", StringComparison.OrdinalIgnoreCase)) return false;

            // A whitespace-only table or action is empty after trimming, so it is not mirrored
            // either.
            return !string.IsNullOrWhiteSpace(table) && !string.IsNullOrWhiteSpace(verb);
        }

        public static string BuildDetails(string? tableName, string? action, string? recordId)
        {
            // Blank parts get placeholders, but case is kept: (null, " update ", "") gives
            // "Unknown.update record=-".
            var table = string.IsNullOrWhiteSpace(tableName) ? "Unknown" : tableName.Trim();
            var verb = string.IsNullOrWhiteSpace(action) ? "UNKNOWN" : action.Trim();
            var record = string.IsNullOrWhiteSpace(recordId) ? "-" : recordId.Trim();
            return $"{table}.{verb} record={record}";
        }

        /// <summary>Serialises a value with its sensitive parts redacted; falls back to its text if that fails.</summary>
        public static string? SerializeRedacted(object? value)
        {
            if (value is null) return null;

            try
            {
                // Serialising as object uses the value's runtime type, so properties of derived
                // types are included. Any exception during serialisation or redaction falls
                // through to the ToString text below.
                var element = JsonSerializer.SerializeToElement<object>(value);
                return Clamp(JsonSerializer.Serialize<object?>(RedactElement(element, null)));
            }
            catch
            {
                return Clamp(value.ToString() ?? string.Empty);
            }
        }

        public static string BuildAdditionalData(
            string? tableName, string? action, string? recordId, string? oldValues, string? newValues)
        {
            var data = new Dictionary<string, string?>
            {
                ["table"] = tableName,
                ["action"] = action,
                ["recordId"] = recordId,
                ["oldValues"] = oldValues,
                ["newValues"] = newValues,
            };
            // The whole serialised object is clamped, and oldValues and newValues are included as
            // given, with no further redaction.
            return Clamp(JsonSerializer.Serialize(data));
        }

        private static object? RedactElement(JsonElement element, string? propertyName)
        {
            // The name is checked before the value kind, so a whole object or array under a
            // sensitive name becomes one "[REDACTED]" string. The root call passes null, so the
            // root is never redacted by name.
            if (IsSensitiveName(propertyName)) return Redacted;

            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var members = new Dictionary<string, object?>();
                    foreach (var property in element.EnumerateObject())
                        members[property.Name] = RedactElement(property.Value, property.Name);
                    return members;

                case JsonValueKind.Array:
                    var entries = new List<object?>();
                    foreach (var entry in element.EnumerateArray())
                        entries.Add(RedactElement(entry, propertyName));
                    return entries;

                case JsonValueKind.String:
                    var text = element.GetString() ?? string.Empty;
                    return LooksLikeSecretPayload(text) ? Redacted : text;

                case JsonValueKind.Number:
                    // 3 is kept as a long and 2.5 as a decimal. A number too large for decimal,
                    // such as 1e400, is kept as its raw text and is written back out as a JSON
                    // string.
                    if (element.TryGetInt64(out var whole)) return whole;
                    if (element.TryGetDecimal(out var fractional)) return fractional;
                    return element.GetRawText();

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                // JSON null, and any kind not handled above, maps to null.
                default:
                    return null;
            }
        }

        private static bool IsSensitiveName(string? propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return false;

            // Dots are removed too, so "Config.API-Key" becomes "configapikey" and matches
            // "apikey".
            var compact = propertyName
                .Replace("-", "", StringComparison.Ordinal)
                .Replace("_", "", StringComparison.Ordinal)
                .Replace(".", "", StringComparison.Ordinal)
                .ToLowerInvariant();

            return SensitiveNameFragments.Any(fragment => compact.Contains(
                fragment.Replace("-", "", StringComparison.Ordinal)
                        .Replace("_", "", StringComparison.Ordinal)
                        .ToLowerInvariant(),
                StringComparison.Ordinal));
        }

        private static bool LooksLikeSecretPayload(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            // Only the string's content is checked, ignoring case, so PEM text is hidden even
            // under an ordinary name such as "notes".
            return value.Contains("-----BEGIN", StringComparison.OrdinalIgnoreCase)
                || value.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
                || value.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase);
        }

        private static string Clamp(string value)
            => value.Length <= MaxSerializedChars ? value : value.Substring(0, MaxSerializedChars) + "...";
    }
}
