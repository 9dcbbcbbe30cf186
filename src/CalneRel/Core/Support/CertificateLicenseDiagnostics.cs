/*
 * Defines the JSON shapes for the license and certificate sections of the diagnostic bundle as
 * plain property bags with no behavior. The JsonPropertyName attributes fix the camelCase keys
 * that System.Text.Json writes, whatever the C# names. Most date and day-count fields are
 * nullable, and several string fields default to "unknown", so an unset reading stays
 * distinguishable from a real zero or result.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace CalneRel.Core.Support;

/// <summary>License snapshot slice of the diagnostic bundle.</summary>
public sealed class LicenseSummaryModel
{
    [JsonPropertyName("status")] public string Status { get; set; } = "unknown";
    /// <summary>
    /// Timestamps are carried as strings rather than DateTime, so their format is whatever the
    /// producer wrote.
    /// </summary>
    [JsonPropertyName("expiresAtUtc")] public string? ExpiresAtUtc { get; set; }
    /// <summary>
    /// DaysRemaining and GraceDaysRemaining are int?, so an absent expiry serializes as null rather
    /// than as 0 days.
    /// </summary>
    [JsonPropertyName("daysRemaining")] public int? DaysRemaining { get; set; }
    [JsonPropertyName("expiredInGrace")] public bool ExpiredInGrace { get; set; }
    [JsonPropertyName("graceEndsAtUtc")] public string? GraceEndsAtUtc { get; set; }
    [JsonPropertyName("graceDaysRemaining")] public int? GraceDaysRemaining { get; set; }
    [JsonPropertyName("keyId")] public string? KeyId { get; set; }
    [JsonPropertyName("enforcementResult")] public string EnforcementResult { get; set; } = "unknown";
    [JsonPropertyName("licensedScope")] public ScopeModel? LicensedScope { get; set; }
    [JsonPropertyName("currentDeviceScope")] public ScopeModel? CurrentDeviceScope { get; set; }
    [JsonPropertyName("scopeMismatchReason")] public string? ScopeMismatchReason { get; set; }
    [JsonPropertyName("warningOrBlockReason")] public string? WarningOrBlockReason { get; set; }
}

/// <summary>Certificate summary slice of the diagnostic bundle; carries no key material.</summary>
public sealed class CertificateSummaryModel
{
    [JsonPropertyName("certificatePresent")] public bool CertificatePresent { get; set; }
    [JsonPropertyName("subject")] public string? Subject { get; set; }
    [JsonPropertyName("nui")] public string? Nui { get; set; }
    [JsonPropertyName("expiresAtUtc")] public string? ExpiresAtUtc { get; set; }
    [JsonPropertyName("daysRemaining")] public int? DaysRemaining { get; set; }
    [JsonPropertyName("isExpired")] public bool IsExpired { get; set; }
    [JsonPropertyName("expiringSoon")] public bool ExpiringSoon { get; set; }
    [JsonPropertyName("publicFingerprint")] public string? PublicFingerprint { get; set; }
    [JsonPropertyName("environment")] public string? Environment { get; set; }
    [JsonPropertyName("fiscalizationNumberConfigured")] public bool FiscalizationNumberConfigured { get; set; }
    /// <summary>
    /// This is a string rather than a bool, so it can hold the SupportTri labels, and it starts at
    /// "unknown" so an unset value is not read as false.
    /// </summary>
    [JsonPropertyName("privateKeyPresent")] public string PrivateKeyPresent { get; set; } = "unknown";
    /// <summary>
    /// The list starts empty so producers can Add without a null check, and an untouched list
    /// serializes as [].
    /// </summary>
    [JsonPropertyName("warnings")] public List<string> Warnings { get; set; } = new();
}
