namespace CalneRel.Core.Backup;

/// <summary>
/// Which secure-store secrets travel in a backup (by logical name). The fiscal private key, the
/// device binding token and the device/installation identities stay on the device that made them,
/// so a restore on another device has to be activated again.
/// </summary>
public static class BackupSecretPolicy
{
    private static readonly HashSet<string> Included = new(StringComparer.Ordinal)
    {
        "telrador.db.master_key.v1",
        "telrador.db.established.v1",
        "telrador.fiscalyear.archive_key.v1",
        "telrador.audit.archive_key.v1",
        "telrador.audit.archive.key.v1",
        "telrador.ledger.archive_key.v1",
        "telrador.audit.chain.anchor.committed.v1",
        "telrador.audit.chain.anchor.pending.v1",
        "telrador.ledger.chain.anchor.committed.v1",
        "telrador.ledger.chain.anchor.pending.v1",
    };

    public static bool IsIncludable(string secretName) => secretName is not null && Included.Contains(secretName);
}
