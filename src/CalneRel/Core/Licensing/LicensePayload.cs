/*
 * Immutable record of a license's identity, scope, validity window, modules, device policy and
 * issuer; strings default to empty and unset DateTime fields hold DateTime.MinValue.
 */
#nullable enable

namespace CalneRel.Core.Licensing;

public sealed record LicensePayload
{
    public string LicenseId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string BusinessNui { get; init; } = "";
    public string FiscalUnit { get; init; } = "";
    public string BranchId { get; init; } = "";
    public string PosId { get; init; } = "";
    public string Environment { get; init; } = "";
    public string ApplicationId { get; init; } = "";
    public DateTime ValidFrom { get; init; }
    public DateTime ValidUntil { get; init; }
    /// <summary>
    /// An empty array by default, so Modules is never null unless explicitly set to null.
    /// </summary>
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();
    public LicenseDevicePolicy DevicePolicy { get; init; } = new();
    public DateTime IssuedAt { get; init; }
    public string Issuer { get; init; } = "";
}
