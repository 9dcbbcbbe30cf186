namespace CalneRel.Core.Backup;

/// <summary>
/// Classification of a backup against this device. A wrong passphrase cannot be told apart from a
/// tampered or corrupt file, so both give <see cref="IncompatibleTamperedOrCorrupt"/>.
/// </summary>
public enum RestoreOutcome
{
    SameDeviceDataRecovery,
    NewDeviceDataMigration,
    IncompatibleTamperedOrCorrupt,
}
