/*
 * Builds result file paths as rootPath/results/{messageId}.result.json and writes each file
 * atomically. The bytes are staged in a .result.tmp sibling, forced to disk, then moved over the
 * final name. A reader looking for .result.json therefore sees either the previous complete file
 * or the new one, never a partial write.
 */
namespace CalneRel.Services.Connector;

/// <summary>
/// <c>results/{MessageId}.result.json</c> writer under the published inbox folder.
/// </summary>
public static class ConnectorResultFiles
{
    public const string ResultsFolderName = "results";
    public const string ResultSuffix = ".result.json";
    private const string TmpSuffix = ".result.tmp";

    public static string DirectoryFor(string rootPath) =>
        System.IO.Path.Combine(rootPath, ResultsFolderName);

    public static string PathFor(string rootPath, string messageId) =>
        System.IO.Path.Combine(DirectoryFor(rootPath), messageId + ResultSuffix);

    public static async System.Threading.Tasks.Task WriteAtomicAsync(
        string rootPath, string messageId, string json, System.Threading.CancellationToken ct = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        var dir = DirectoryFor(rootPath);
        // CreateDirectory does nothing when the folder already exists, so this is called on every
        // write.
        System.IO.Directory.CreateDirectory(dir);

        // Temporary name that never ends in .json; final write is the only visible
        // .result.json for this id (Move overwrite replaces readers' stale copy).
        var tmp = System.IO.Path.Combine(dir, messageId + TmpSuffix);
        var final = PathFor(rootPath, messageId);
        // Encoded as UTF-8 without a byte-order mark. A null json writes an empty file rather than
        // throwing.
        var bytes = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            .GetBytes(json ?? "");

        try
        {
            using (var fs = new System.IO.FileStream(
                tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                await fs.WriteAsync(bytes, ct);
                await fs.FlushAsync(ct);
                // FlushAsync only empties the stream buffers. Flush(true) also forces the data to
                // disk before the move, so the renamed file is never backed by unwritten data.
                fs.Flush(flushToDisk: true);
            }
            System.IO.File.Move(tmp, final, overwrite: true);
        }
        catch
        {
            // Cleanup is best effort: a failed delete is swallowed and the original exception is
            // rethrown.
            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
            catch { /* ignore */ }
            throw;
        }
    }
}
