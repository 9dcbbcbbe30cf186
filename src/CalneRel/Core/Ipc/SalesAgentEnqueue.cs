using System.Security.Cryptography;
using System.Text;
using CalneRel.Core.Connector;

namespace CalneRel.Core.Ipc;

/// <summary>Idempotent enqueue classification keyed by message id.</summary>
public enum SalesAgentEnqueueResult
{
    /// <summary>First observation of this message id; the command awaits the next connector drain.</summary>
    Queued,
    /// <summary>Byte-identical command already queued — the same success, no duplicate effects.</summary>
    Replay,
    /// <summary>Same message id with a different command body — refused without overwrite.</summary>
    Conflict,
    /// <summary>Payload is not a recognizable connector command (no valid messageId).</summary>
    Invalid,
}

public sealed record SalesAgentEnqueue(SalesAgentEnqueueResult Result, string MessageId)
{
    public bool Accepted => Result is SalesAgentEnqueueResult.Queued or SalesAgentEnqueueResult.Replay;
}

/// <summary>
/// Durable Sales inbox on the connector partition. Storing a command is isolated from every
/// sync operation.
/// </summary>
public static class SalesAgentInboxFiles
{
    /// <summary>Partition name shared with the connector service.</summary>
    public const string ConnectorRootName = "connector";

    public static string InboxDirectory(string connectorRoot) => Path.Combine(connectorRoot, "inbox");
    public static string ResultsDirectory(string connectorRoot) => Path.Combine(connectorRoot, "results");
    public static string ReadyPath(string connectorRoot, string messageId) =>
        Path.Combine(InboxDirectory(connectorRoot), messageId + ".ready.json");

    /// <summary>
    /// Atomically store a Sales command: staged as <c>{messageId}.{nonce}.tmp</c>, renamed into
    /// place. A same-id body conflict is refused and the original remains queued.
    /// </summary>
    public static SalesAgentEnqueue Enqueue(string connectorRoot, string commandJson)
    {
        // A payload without a readable message id is refused before any directory or file is
        // created.
        if (!ConnectorPayloadDetector.TryReadMessageId(commandJson ?? "", out var messageId))
        {
            return new SalesAgentEnqueue(SalesAgentEnqueueResult.Invalid, "");
        }

        var inbox = InboxDirectory(connectorRoot);
        Directory.CreateDirectory(inbox);
        var ready = ReadyPath(connectorRoot, messageId);

        // An existing ready file with any body stops the write here, so a queued command is never
        // overwritten.
        var classified = SalesAgentEnqueuePolicy.Classify(commandJson, ReadIfPresent(ready));
        if (classified != SalesAgentEnqueueResult.Queued)
        {
            return new SalesAgentEnqueue(classified, messageId);
        }

        // A fresh nonce per attempt keeps concurrent writers of the same id from sharing a staging
        // file.
        var temp = Path.Combine(inbox, $"{messageId}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, commandJson, Utf8NoBom);
        try
        {
            // Without an overwrite flag the move fails if the ready file appeared after the check
            // above, which the next handler treats as a race.
            File.Move(temp, ready);
            return new SalesAgentEnqueue(SalesAgentEnqueueResult.Queued, messageId);
        }
        catch (IOException) when (File.Exists(ready))
        {
            TryDelete(temp);
            // End-to-end body comparison: another writer won the rename first.
            var existing = ReadIfPresent(ready);
            // An unreadable winner gives null, which Classify would call Queued; the mapping below
            // turns anything but Replay into Conflict.
            var raced = SalesAgentEnqueuePolicy.Classify(commandJson, existing);
            return new SalesAgentEnqueue(
                raced == SalesAgentEnqueueResult.Replay
                    ? SalesAgentEnqueueResult.Replay
                    : SalesAgentEnqueueResult.Conflict,
                messageId);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>Re-read a terminal result for deterministic replay; null when not (yet) terminal.</summary>
    public static string? ReadResult(string connectorRoot, string messageId)
    {
        try
        {
            // Any IOException, including one raised mid-read, reads as "not terminal yet" rather
            // than propagating.
            var path = Path.Combine(ResultsDirectory(connectorRoot), SalesAgentResultQuery.ResultFileName(messageId));
            return File.Exists(path) ? File.ReadAllText(path, Utf8NoBom) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string? ReadIfPresent(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path, Utf8NoBom) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Discarding a rejected duplicate is best-effort housekeeping.
        }
    }

    /// <summary>
    /// Encoding without a byte-order mark keeps stored text identical to the incoming command, so
    /// later body comparisons are not thrown off by a leading mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
}

/// <summary>
/// Pure same-id classification without filesystem I/O: a byte-identical command is an idempotent
/// replay; any other body under the same id is a conflict and must not overwrite the original.
/// </summary>
public static class SalesAgentEnqueuePolicy
{
    public static SalesAgentEnqueueResult Classify(string incoming, string? alreadyQueued)
    {
        if (alreadyQueued is null)
        {
            return SalesAgentEnqueueResult.Queued;
        }

        // Equality is by SHA-256 of the UTF-8 bytes, so whitespace or key-order differences in the
        // JSON count as a conflict.
        return Equal(incoming, alreadyQueued) ? SalesAgentEnqueueResult.Replay : SalesAgentEnqueueResult.Conflict;
    }

    private static bool Equal(string left, string right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        var leftDigest = SHA256.HashData(Encoding.UTF8.GetBytes(left));
        var rightDigest = SHA256.HashData(Encoding.UTF8.GetBytes(right));
        return leftDigest.AsSpan().SequenceEqual(rightDigest);
    }
}
