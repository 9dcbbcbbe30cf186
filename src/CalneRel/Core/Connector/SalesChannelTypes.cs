namespace CalneRel.Core.Connector;

/// <summary>
/// All mode and transport values compare ordinally, so callers must supply exact upper-case
/// strings.
/// </summary>
public static class SalesChannelMode
{
    public const string Internal = "INTERNAL";
    public const string ExternalManaged = "EXTERNAL_MANAGED";
    public const string PlanetCloudManaged = "PLANET_CLOUD_MANAGED";
    public const string InternalEmergency = "INTERNAL_EMERGENCY";
    public const string LegacyUndecided = "LEGACY_UNDECIDED";

    /// <summary>
    /// Membership here is the only check of a mode string; adding a constant without listing it
    /// here leaves that mode unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownModes = new HashSet<string>(StringComparer.Ordinal)
    {
        Internal,
        ExternalManaged,
        InternalEmergency,
        LegacyUndecided,
        PlanetCloudManaged,
    };
}

public static class SalesChannelTransport
{
    public const string Http = "HTTP";
    public const string FileDrop = "FILE_DROP";
    public const string AndroidIpc = "ANDROID_IPC";

    /// <summary>
    /// Ordinal set: "http" is not a known transport.
    /// </summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        Http,
        FileDrop,
        AndroidIpc,
    };
}

/// <summary>
/// Result of an admission check: allowed as-is, or blocked with a stable code
/// and a human-readable message.
/// </summary>
public sealed record SalesChannelDecision(bool Allowed, string? Code = null, string? Message = null)
{
    public static SalesChannelDecision Block(string code, string message) => new(false, code, message);
    /// <summary>
    /// One shared instance; the record is immutable and compares by value, so sharing it is
    /// harmless.
    /// </summary>
    public static readonly SalesChannelDecision Allow = new(true, null, null);
}

/// <summary>
/// A resolved sales channel mode, whether it changed, whether the fingerprint is adopted,
/// and an optional reason code.
/// </summary>
public sealed record SalesChannelDeviceVerdict(string Mode, bool Changed, bool AdoptFingerprint, string? ReasonCode = null);
