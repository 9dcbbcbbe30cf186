#nullable enable
namespace CalneRel.Services.Control;

// Wire DTOs of IPlanetControlClient, sent and read as snake_case JSON like the identity client's.
// The signed fields are sent as the canonical carries them, so the service rebuilds the same bytes
// (ControlCanonical.DeviceCheckin, SupportCanonical.UploadGrant).

/// <summary>Signed device check-in sent to the control service.</summary>
public sealed class DeviceCheckinRequestDto
{
    public string InstallationId { get; set; } = "";
    public string Nonce { get; set; } = "";
    /// <summary>UTC round-trip instant exactly as signed (<c>ControlCanonical.Instant</c>).</summary>
    public string SignedAt { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppBuild { get; set; } = "";
    public string Platform { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string BuildHash { get; set; } = "";
    public string ReleaseChannel { get; set; } = "";
    public string SignatureDerB64 { get; set; } = "";
}

/// <summary>The control service's acceptance of a device check-in.</summary>
public sealed class DeviceCheckinAcceptedDto
{
    /// <summary>Server reference of the verified receipt (non-secret).</summary>
    public string Reference { get; set; } = "";
}

/// <summary>Signed request for a support-bundle upload grant.</summary>
public sealed class SupportUploadRequestDto
{
    public string InstallationId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string SignedAt { get; set; } = "";
    public string BundleSha256 { get; set; } = "";
    public long BundleSizeBytes { get; set; }
    public string SignatureDerB64 { get; set; } = "";
}

/// <summary>The upload grant returned for a support bundle.</summary>
public sealed class SupportUploadGrantDto
{
    /// <summary>Where the bundle bytes are sent (HTTP PUT).</summary>
    public string UploadUrl { get; set; } = "";
    public string CorrelationId { get; set; } = "";
}
