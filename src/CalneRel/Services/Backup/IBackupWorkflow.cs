using CalneRel.Core.Backup;

namespace CalneRel.Services.Backup;

/// <summary>
/// Whole-workflow boundary for merchant cold backup/restore. Callers must never
/// receive a borrowed app-owned SQLiteConnection: an app lock can close it.
/// </summary>
public interface IBackupWorkflow
{
    /// <summary>
    /// Only a passphrase and user id cross this boundary, so no app-owned connection is ever handed
    /// to the caller.
    /// </summary>
    Task<BackupRunOutcome> RunAsync(string passphrase, int userId);
}
