using System;

namespace CalneRel.Core.Connector;

/// <summary>
/// Decides whether the exception thrown while opening the encrypted database
/// indicates a different encryption key than the one provisioned, i.e. the file on
/// disk was encrypted with some other key or is not a readable database.
///
/// Kept as a pure function over exception messages so its string-matching can be
/// unit-tested without native SQLite.
/// </summary>
public static class DbSelfHealClassifier
{
    /// <returns>true when the error message indicates a wrong-key / not-a-database failure.</returns>
    public static bool IsEncryptionMismatch(Exception ex)
    {
        // Walks the whole InnerException chain, since the SQLite error may be wrapped by outer
        // exceptions.
        for (var current = ex; current != null; current = current.InnerException)
        {
            // Lower-cased once so the matches below ignore case.
            var message = (current.Message ?? string.Empty).ToLowerInvariant();
            if (message.Contains("not a database")
                || message.Contains("invalid database key")
                || message.Contains("file is encrypted")
                || message.Contains("wrong password")
                || message.Contains("corrupted database"))
            {
                return true;
            }
        }
        return false;
    }
}
