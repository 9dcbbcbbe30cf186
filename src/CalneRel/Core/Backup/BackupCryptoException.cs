namespace CalneRel.Core.Backup;

/// <summary>
/// A user-facing backup failure reason (corrupted/truncated archive,
/// unreadable container, unsupported contents).
/// </summary>
public sealed class BackupCryptoException : Exception
{
    /// <summary>
    /// The message may be shown to the user, so it should carry a reason and not internal details.
    /// </summary>
    public BackupCryptoException(string message) : base(message) { }
}
