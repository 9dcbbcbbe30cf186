namespace CalneRel.Core.Backup;

/// <summary>
/// The container's <c>manifest.json</c>: one row per content entry. <see cref="BackupContainer.Build"/>
/// rebuilds <see cref="Entries"/> from the final bytes. The other fields describe where the backup
/// came from; they are shown before a restore.
/// </summary>
public sealed class BackupManifest
{
    public List<BackupEntry> Entries { get; set; } = new();

    public string? CreatedAtUtc { get; set; }
    public string? AppVersion { get; set; }
    public string? Environment { get; set; }
    public string? BusinessName { get; set; }
    public string? BusinessNui { get; set; }
    public string? PosId { get; set; }
    public string? SourceDeviceFingerprintHash { get; set; }
}

/// <summary>One manifest row: entry name, byte size and SHA-256 (hex).</summary>
public sealed class BackupEntry
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
