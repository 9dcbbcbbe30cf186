namespace CalneRel.Core.Connector;

/// <summary>
/// Legacy inbox forwarding (<c>connector-v1.md</c>, "Identifier collision").
///
/// A file already present under the same name in the inbox is never overwritten: identical bytes count as
/// already handled, different bytes as a conflict.
/// </summary>
public static class ConnectorLegacyForwarder
{
    /// <summary>Move a discovered payload into a receiver's inbox.</summary>
    /// <param name="sourceFilePath">Absolute path of the discovered file.</param>
    /// <param name="inboxDir">Absolute path of the receiving inbox; created when absent.</param>
    public static async Task<ConnectorForwardResult> ForwardToInboxAsync(
        string sourceFilePath,
        string inboxDir,
        CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(sourceFilePath);
        // Creating the inbox is a no-op when it already exists, so this runs on every call.
        Directory.CreateDirectory(inboxDir);
        var destination = Path.Combine(inboxDir, fileName);

        // Existence is checked before the move, so a file appearing at the destination in between
        // makes the move throw rather than overwrite.
        if (!File.Exists(destination))
        {
            // The source file is consumed only on this path; on retry or conflict it is left where
            // it was found.
            File.Move(sourceFilePath, destination);
            return new ConnectorForwardResult(ConnectorForwardOutcome.Forwarded, destination);
        }

        // Byte comparison, so a file a sender re-wrote without changing the command still counts as a retry.
        var incoming = await File.ReadAllBytesAsync(sourceFilePath, cancellationToken).ConfigureAwait(false);
        var existing = await File.ReadAllBytesAsync(destination, cancellationToken).ConfigureAwait(false);
        // Both files are read fully into memory, so very large payloads cost twice their size
        // here.
        var outcome = incoming.AsSpan().SequenceEqual(existing)
            ? ConnectorForwardOutcome.DuplicateReplay
            : ConnectorForwardOutcome.Conflict;
        return new ConnectorForwardResult(outcome, destination);
    }
}
