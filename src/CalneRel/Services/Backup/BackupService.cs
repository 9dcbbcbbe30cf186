/*
 * Two immutable result carriers: one holds a created backup's bytes, file name and manifest; the
 * other holds a restore preflight's outcome, inspection, integrity flag and fiscal-reactivation
 * flag.
 */
using CalneRel.Core.Backup;

namespace CalneRel.Services.Backup;

public sealed class BackupCreateResult
{
    public byte[] Content { get; init; } = Array.Empty<byte>();
    public string FileName { get; init; } = "";
    public BackupManifest Manifest { get; init; } = new();
}

public sealed class BackupRestorePreflight
{
    public RestoreOutcome Outcome { get; init; }
    public BackupInspectionResult Inspection { get; init; } = new();
    public bool RequiresFiscalReactivation { get; init; }
    public bool IntegrityOk { get; init; }
}
