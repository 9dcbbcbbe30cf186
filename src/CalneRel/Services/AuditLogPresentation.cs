/*
 * Turns stored audit rows into text in the current locale, and the stored form is never changed.
 * Type maps a log type, or an access-session event, to a localized label. Details matches fixed
 * English detail texts by ordinal prefix and suffix and rebuilds them from localized formats; text
 * that matches no pattern comes back as stored.
 */
using CalneRel.Converters;
using CalneRel.Core.Audit;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Presents stored audit rows in the locale active when the operator views
/// or exports them, without touching their immutable stored form.
/// </summary>
public static class AuditLogPresentation
{
    /// <summary>
    /// The type is matched after ToUpperInvariant, so "login" still maps to the login label; an
    /// unknown type comes back in its stored casing, and null comes back as an empty string.
    /// </summary>
    public static string Type(string logType) => (logType ?? string.Empty).ToUpperInvariant() switch
    {
        "ALL" => AppResources.AuditLogTypeAll,
        "TRANSACTION" => AppResources.AuditLogTypeTransaction,
        "ERROR" => AppResources.AuditLogTypeError,
        "LOGIN" => AppResources.AuditLogTypeLogin,
        "LOGOUT" => AppResources.AuditLogTypeLogout,
        "SYSTEM_MODIFICATION" => AppResources.AuditLogTypeSystemModification,
        "FISCAL_DEVICE" => AppResources.AuditLogTypeFiscalDevice,
        _ => logType ?? string.Empty
    };

    /// <summary>
    /// Access-session kinds from AuditAccessSessionEvents take precedence; any other kind falls
    /// back to the one-argument Type.
    /// </summary>
    public static string Type(string? logType, string? modificationType) =>
        AuditAccessSessionEvents.KindOf(logType, modificationType) switch
        {
            AuditAccessSessionEvents.Kind.AtkAccessUnlocked => AppResources.AuditLogTypeAtkAccessUnlocked,
            AuditAccessSessionEvents.Kind.SessionOpened => AppResources.AuditLogTypeAuditSessionOpened,
            AuditAccessSessionEvents.Kind.SessionEnded => AppResources.AuditLogTypeAuditSessionEnded,
            _ => Type(logType)
        };

    public static string Details(AuditLogEntry entry)
        => Details(entry.LogType, entry.Details, entry.Amount, entry.Username, entry.ErrorCode);

    public static string Details(string? logType, string? details, decimal? amount, string? username, string? errorCode)
    {
        var value = details ?? string.Empty;
        // Details that are null, empty or whitespace give an empty string, so no pattern below is
        // tried on them.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (logType == "TRANSACTION" && value.StartsWith("Transaction created - Amount:", StringComparison.Ordinal))
        {
            var payment = ReadPayment(value);
            // The amount shown comes from the amount column, not from the text, and uses the
            // current culture's N2 format; a null amount shows "-".
            var amountText = amount?.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? "-";
            return string.Format(AppResources.AuditTransactionCreatedFormat, amountText,
                PaymentMethodLabel.For(payment));
        }

        if (logType == "LOGIN" && value.StartsWith("User ", StringComparison.Ordinal)
            && value.EndsWith(" logged in successfully", StringComparison.Ordinal))
        {
            // The username column is preferred, and the name is parsed from the text only when the
            // column is null.
            return string.Format(AppResources.AuditLoginSucceededFormat, username ?? ReadUser(value));
        }

        if (logType == "LOGOUT" && value.StartsWith("User ", StringComparison.Ordinal)
            && value.EndsWith(" logged out", StringComparison.Ordinal))
        {
            return string.Format(AppResources.AuditLogoutFormat, username ?? ReadUser(value));
        }

        // The tamper check keys on the error code and runs after the transaction, login and logout
        // patterns, so it only applies to rows those patterns did not match.
        if (string.Equals(errorCode, "INTEGRITY_TAMPER_DETECTED", StringComparison.Ordinal))
            return $"{AppResources.AuditIntegrityMismatchExplanation}\n{AppResources.AuditTechnicalEvidencePrefix} {value}";

        if (value.StartsWith("Settings.PREFERENCES_SAVED", StringComparison.Ordinal))
            return AppResources.AuditSystemPreferencesSaved;
        // The text after the prefix becomes the format argument, so "Transactions.UPDATE
        // record=42" passes "42".
        if (value.StartsWith("Transactions.UPDATE record=", StringComparison.Ordinal))
            return string.Format(AppResources.AuditSystemTransactionUpdatedFormat,
                value["Transactions.UPDATE record=".Length..]);
        if (value.StartsWith("Audit logs exported as ", StringComparison.Ordinal))
            return string.Format(AppResources.AuditSystemExportedFormat,
                value["Audit logs exported as ".Length..]);

        return value;
    }

    private static string ReadPayment(string details)
    {
        var marker = details.IndexOf("Payment: ", StringComparison.Ordinal);
        // Everything after "Payment: " is taken and trimmed, so "...Payment: Card " gives "Card";
        // without the marker the payment is empty.
        return marker >= 0 ? details[(marker + "Payment: ".Length)..].Trim() : string.Empty;
    }

    private static string ReadUser(string details)
    {
        var start = details.IndexOf("User ", StringComparison.Ordinal);
        if (start < 0) return string.Empty;
        // The name is the word between "User " and the next space, so "User admin logged out"
        // gives "admin"; with no later space it runs to the end of the text.
        var end = details.IndexOf(' ', start + "User ".Length);
        return end >= 0 ? details[(start + "User ".Length)..end] : details[(start + "User ".Length)..];
    }
}
