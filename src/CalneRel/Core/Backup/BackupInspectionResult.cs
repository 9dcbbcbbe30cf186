/*
 * Holds what a backup reports about itself for the restore screen. Every property is init-only, so
 * it is set once when the result is made.
 */
namespace CalneRel.Core.Backup;

/// <summary>What a backup says about itself, shown before a restore.</summary>
public sealed class BackupInspectionResult
{
    public string? BusinessName { get; init; }
    public string? BusinessNui { get; init; }
    public string? PosId { get; init; }
    public string? Environment { get; init; }
    public string? CreatedAtUtc { get; init; }
    public string? AppVersion { get; init; }
    public string? SourceDeviceFingerprintHash { get; init; }
    /// <summary>
    /// This flag and the next tell whether the backup lacks the fiscal private key and the device
    /// binding token.
    /// </summary>
    public bool FiscalPrivateKeyAbsent { get; init; }
    public bool DeviceBindingTokenAbsent { get; init; }
}
