/*
 * Writes a file by letting the caller fill a new temp file beside the target, then deleting any
 * existing target and moving the temp file into place. On any exception, including cancellation,
 * the temp file is removed and the exception is rethrown.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Core.Reports
{
    /// <summary>
    /// Write-to-temp-then-rename so a failed/partial write (disk full, cancelled)
    /// can never leave a truncated file at the final path. The temp file is
    /// deleted on any exception.
    /// </summary>
    public static class AtomicFileWriter
    {
        public static async Task WriteAsync(
            string finalPath,
            System.Func<Stream, CancellationToken, Task> write,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(finalPath))
                throw new System.ArgumentException("finalPath is required", nameof(finalPath));
            if (write == null) throw new System.ArgumentNullException(nameof(write));

            string full = Path.GetFullPath(finalPath);
            string? parent = Path.GetDirectoryName(full);
            // Missing parent folders are created before the temp file is opened.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // The temp file lives in the same folder, for example "report.csv.tmp-1a2b3c4d", named
            // with the first eight hex characters of a new Guid.
            string tempPath = full + ".tmp-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await write(fs, ct).ConfigureAwait(false);
                    await fs.FlushAsync(ct).ConfigureAwait(false);
                }
                // Checked after the stream is closed, so a cancel that arrives after the flush
                // still discards the temp file instead of replacing the target.
                ct.ThrowIfCancellationRequested();
                if (File.Exists(full)) File.Delete(full);
                File.Move(tempPath, full);
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        }
    }
}
