namespace CalneRel.Core.Backup;

/// <summary>
/// The container's <c>manifest.json</c>: one row per content entry. <see cref="BackupContainer.Build"/>
/// rebuilds <see cref="Entries"/> from the final bytes.
/// </summary>
public sealed class BackupManifest
{
    public List<BackupEntry> Entries { get; set; } = new();
}

/// <summary>One manifest row: entry name, byte size and SHA-256 (hex).</summary>
public sealed class BackupEntry
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
