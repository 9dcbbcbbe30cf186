/*
 * Immutable record of a license's device rules; Mode defaults to an empty string and MaxDevices to
 * zero when not set.
 */
#nullable enable

namespace CalneRel.Core.Licensing;

public sealed record LicenseDevicePolicy
{
    public string Mode { get; init; } = "";
    public int MaxDevices { get; init; }
    public bool RequiresFiscalDeviceBinding { get; init; }
    public bool AllowAdminTransfer { get; init; }
    public string? Notes { get; init; }
}
