/*
 * Builds small JSON-serializable diagnostic records for printer attempts, backups and update
 * events. Callers pass the current UTC time as a string along with raw details. The static
 * adapters cap every string field through SupportTelemetry.Bounded or SupportTelemetry.Redact,
 * using the Max constants. The backup adapters take the previous record so that one record can
 * carry both the last success and the last failure.
 */
#nullable enable

using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>Tiny bounded printer result summary.</summary>
public sealed class PrinterTelemetry
{
    [JsonPropertyName("attemptAtUtc")] public string? AttemptAtUtc { get; set; }
    [JsonPropertyName("result")] public string? Result { get; set; }
    [JsonPropertyName("printerName")] public string? PrinterName { get; set; }
    [JsonPropertyName("errorCategory")] public string? ErrorCategory { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    [JsonPropertyName("pdfFallbackUsed")] public bool? PdfFallbackUsed { get; set; }
    [JsonPropertyName("shareSaveUsed")] public bool? ShareSaveUsed { get; set; }
}

/// <summary>Tiny bounded backup success/failure summary.</summary>
public sealed class BackupTelemetry
{
    /// <summary>
    /// Together these fields hold the latest success and the latest failure; each backup adapter
    /// rewrites one side and copies the other from the previous record.
    /// </summary>
    [JsonPropertyName("lastBackupAtUtc")] public string? LastBackupAtUtc { get; set; }
    [JsonPropertyName("lastBackupFailedAtUtc")] public string? LastBackupFailedAtUtc { get; set; }
    [JsonPropertyName("lastBackupError")] public string? LastBackupError { get; set; }
}

/// <summary>Tiny update lifecycle event.</summary>
public sealed class UpdateTelemetry
{
    [JsonPropertyName("recordedAtUtc")] public string? RecordedAtUtc { get; set; }
    [JsonPropertyName("stage")] public string? Stage { get; set; }
    [JsonPropertyName("outcome")] public string? Outcome { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("targetVersion")] public string? TargetVersion { get; set; }
    [JsonPropertyName("targetBuild")] public string? TargetBuild { get; set; }
}

/// <summary>Stable bounded adapters for the three severe diagnostics.</summary>
public static class DiagnosticTelemetry
{
    /// <summary>
    /// Caps are chosen per kind of field; timestamp strings reuse MaxCategoryChars (40) rather than
    /// having a limit of their own.
    /// </summary>
    public const int MaxErrorChars = 200;
    public const int MaxCategoryChars = 40;
    public const int MaxPrinterNameChars = 80;
    public const int MaxBackupReasonChars = 160;
    public const int MaxUpdateValueChars = 80;

    /// <summary>
    /// On success both error fields are null; on failure a non-blank errorCategory is used as
    /// given, and otherwise ClassifyPrinterError derives one from rawError.
    /// </summary>
    public static PrinterTelemetry PrinterAttempt(string nowUtc, bool success, string? printerName, string? errorCategory, string? rawError) =>
        new()
        {
            AttemptAtUtc = SupportTelemetry.Bounded(nowUtc, MaxCategoryChars),
            Result = success ? "success" : "failure",
            PrinterName = SupportTelemetry.Bounded(printerName, MaxPrinterNameChars),
            ErrorCategory = success ? null : SupportTelemetry.Bounded(string.IsNullOrWhiteSpace(errorCategory) ? ClassifyPrinterError(rawError) : errorCategory, MaxCategoryChars),
            ErrorMessage = success ? null : SupportTelemetry.Redact(rawError, MaxErrorChars),
            PdfFallbackUsed = null,
            ShareSaveUsed = null
        };

    public static string ClassifyPrinterError(string? rawError)
    {
        // Lowercasing first lets "Printer OFFLINE" match "offline"; null and empty both end here
        // as an empty string and return "unknown".
        var normalized = (rawError ?? string.Empty).ToLowerInvariant();
        if (normalized.Length == 0) return "unknown";
        // The checks run in order and the first hit wins, so "offline, timed out" gives "offline",
        // and "access not available" gives "bluetooth" because that check comes before "access".
        if (normalized.Contains("offline") || normalized.Contains("unreachable")) return "offline";
        if (normalized.Contains("no printer") || normalized.Contains("not selected") || normalized.Contains("not configured")) return "not-configured";
        if (normalized.Contains("timed out") || normalized.Contains("timeout")) return "timeout";
        if (normalized.Contains("bluetooth") || normalized.Contains("not available")) return "bluetooth";
        if (normalized.Contains("paper") || normalized.Contains("cover")) return "paper";
        if (normalized.Contains("access") || normalized.Contains("denied") || normalized.Contains("permission")) return "access";
        // Non-empty text that matches none of the phrases falls back to the generic "error"
        // category.
        return "error";
    }

    /// <summary>
    /// With a null previous record, both failure fields come out null, so the first success records
    /// no failure history.
    /// </summary>
    public static BackupTelemetry BackupSuccess(string nowUtc, BackupTelemetry? previous) =>
        new()
        {
            LastBackupAtUtc = SupportTelemetry.Bounded(nowUtc, MaxCategoryChars),
            LastBackupFailedAtUtc = previous?.LastBackupFailedAtUtc,
            LastBackupError = previous?.LastBackupError
        };

    /// <summary>
    /// Only the success timestamp is carried forward; the new reason replaces any older error and
    /// goes through Redact with a 160-character cap.
    /// </summary>
    public static BackupTelemetry BackupFailure(string nowUtc, string? rawReason, BackupTelemetry? previous = null) =>
        new()
        {
            LastBackupAtUtc = previous?.LastBackupAtUtc,
            LastBackupFailedAtUtc = SupportTelemetry.Bounded(nowUtc, MaxCategoryChars),
            LastBackupError = SupportTelemetry.Redact(rawReason, MaxBackupReasonChars)
        };

    /// <summary>
    /// TargetBuild is capped at a literal 24 characters, while TargetVersion uses MaxCategoryChars
    /// and stage, outcome and code use MaxUpdateValueChars.
    /// </summary>
    public static UpdateTelemetry UpdateEvent(string nowUtc, string? stage, string? outcome, string? code, string? targetVersion = null, string? targetBuild = null) =>
        new()
        {
            RecordedAtUtc = SupportTelemetry.Bounded(nowUtc, MaxCategoryChars),
            Stage = SupportTelemetry.Bounded(stage, MaxUpdateValueChars),
            Outcome = SupportTelemetry.Bounded(outcome, MaxUpdateValueChars),
            Code = SupportTelemetry.Bounded(code, MaxUpdateValueChars),
            TargetVersion = SupportTelemetry.Bounded(targetVersion, MaxCategoryChars),
            TargetBuild = SupportTelemetry.Bounded(targetBuild, 24)
        };
}
