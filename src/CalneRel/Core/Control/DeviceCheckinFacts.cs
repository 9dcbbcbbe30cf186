/*
 * Immutable record of the check-in fields that ControlCanonical.Normalize cleans, Validate checks
 * and DeviceCheckin joins in this same declaration order.
 */
namespace CalneRel.Core.Control;

/// <summary>
/// Facts signed into the device check-in envelope (see
/// <see cref="ControlCanonical.DeviceCheckin"/>).
/// </summary>
public sealed record DeviceCheckinFacts
{
    public string InstallationId { get; init; } = "";
    public string Nonce { get; init; } = "";
    /// <summary>
    /// Left at default, Validate rejects it as signed_at; Normalize only relabels its Kind as UTC.
    /// </summary>
    public DateTime SignedAtUtc { get; init; }
    public string AppVersion { get; init; } = "";
    public string AppBuild { get; init; } = "";
    public string Platform { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string BuildHash { get; init; } = "";
    public string ReleaseChannel { get; init; } = "";
}
