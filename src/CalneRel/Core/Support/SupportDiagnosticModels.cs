/*
 * Plain JSON shapes for a support diagnostic bundle: slices for business identity, scope, device
 * binding, printer and ATK connectivity, plus findings and health checks. Every property carries a
 * JsonPropertyName, so wire names stay camelCase and fixed even if a C# property is renamed, while
 * changing an attribute string changes the bundle's format. The classes hold no logic.
 */
using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>Business identity slice of the diagnostic bundle.</summary>
public sealed class BusinessIdentity
{
    [JsonPropertyName("businessName")] public string? BusinessName { get; set; }
    [JsonPropertyName("nui")] public string? Nui { get; set; }
    [JsonPropertyName("branch")] public string? Branch { get; set; }
    [JsonPropertyName("pos")] public string? Pos { get; set; }
    [JsonPropertyName("environment")] public string? Environment { get; set; }
}

/// <summary>NUI/branch/POS/environment scope, licensed or current.</summary>
public sealed class ScopeModel
{
    /// <summary>
    /// Shares the nui, branch, pos and environment keys with BusinessIdentity, so both read alike
    /// in the bundle.
    /// </summary>
    [JsonPropertyName("nui")] public string? Nui { get; set; }
    [JsonPropertyName("branch")] public string? Branch { get; set; }
    [JsonPropertyName("pos")] public string? Pos { get; set; }
    [JsonPropertyName("environment")] public string? Environment { get; set; }
}

/// <summary>Device binding slice of the diagnostic bundle.</summary>
public sealed class DeviceBindingSummaryModel
{
    /// <summary>
    /// Status-like strings start as "unknown", so a slice that is never filled still serialises a
    /// readable value instead of null.
    /// </summary>
    [JsonPropertyName("bindingStatus")] public string BindingStatus { get; set; } = "unknown";
    [JsonPropertyName("deviceFingerprintHash")] public string? DeviceFingerprintHash { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("deviceModel")] public string? DeviceModel { get; set; }
    [JsonPropertyName("restoredFromBackup")] public string RestoredFromBackup { get; set; } = "unknown"; // tri-state (SupportTri)
    /// <summary>
    /// Unlike the tri-state strings beside it, this bool cannot say unknown: an unset value
    /// serialises as false.
    /// </summary>
    [JsonPropertyName("requiresFreshAtkOnboarding")] public bool RequiresFreshAtkOnboarding { get; set; }
}

/// <summary>Printer slice of the diagnostic bundle.</summary>
public sealed class PrinterSummaryModel
{
    [JsonPropertyName("status")] public string Status { get; set; } = "unknown";
    [JsonPropertyName("selectedPrinter")] public string? SelectedPrinter { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    /// <summary>
    /// Timestamps are kept as strings, so their format is whatever the code filling the model
    /// writes.
    /// </summary>
    [JsonPropertyName("lastAttemptAtUtc")] public string? LastAttemptAtUtc { get; set; }
    [JsonPropertyName("lastResult")] public string? LastResult { get; set; }
    [JsonPropertyName("lastErrorCategory")] public string? LastErrorCategory { get; set; }
    [JsonPropertyName("lastPrintError")] public string? LastPrintError { get; set; }
    [JsonPropertyName("pdfFallbackUsed")] public string PdfFallbackUsed { get; set; } = "unknown"; // tri-state (SupportTri)
    [JsonPropertyName("shareSaveUsed")] public string ShareSaveUsed { get; set; } = "unknown"; // tri-state (SupportTri)
}

/// <summary>ATK reachability slice of the diagnostic bundle.</summary>
public sealed class AtkConnectivitySummaryModel
{
    /// <summary>
    /// Also a string timestamp, formatted by whoever fills the model.
    /// </summary>
    [JsonPropertyName("checkedAtUtc")] public string? CheckedAtUtc { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "unknown";
    [JsonPropertyName("environment")] public string? Environment { get; set; }
    [JsonPropertyName("endpointHost")] public string? EndpointHost { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}

/// <summary>One finding of a diagnostic run.</summary>
public sealed class SupportFinding
{
    /// <summary>
    /// Starts empty, so a finding whose severity is never assigned serialises "" rather than one of
    /// the listed values.
    /// </summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = ""; // critical | warning | info
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("recommendedAction")] public string RecommendedAction { get; set; } = "";
    /// <summary>
    /// Values are typed object, so System.Text.Json writes each by its runtime type; the dictionary
    /// itself may be null.
    /// </summary>
    [JsonPropertyName("evidence")] public Dictionary<string, object?>? Evidence { get; set; }
}

/// <summary>One health check of a diagnostic run.</summary>
public sealed class SupportHealthCheck
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    /// <summary>
    /// Same empty default as a finding's severity: an unassigned status serialises "", not
    /// "unknown".
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = ""; // ok | info | warning | critical | unknown
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("evidence")] public Dictionary<string, object?>? Evidence { get; set; }
}
