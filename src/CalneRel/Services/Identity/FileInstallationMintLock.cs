namespace CalneRel.Services.Identity;

/// <summary>
/// Cross-process lock for the installation mint path, held via an exclusive file-share lock on a
/// dedicated lock file in the settings directory.
/// </summary>
public sealed class FileInstallationMintLock : IInstallationMintLock
{
    private readonly string _lockFilePath;

    /// <summary>
    /// Build a lock guarding the supplied file path. The file is created on demand and reused; it is
    /// kept open in exclusive-share mode for the duration of the guarded section, so a second caller
    /// retries in <see cref="TryAcquireAsync"/> until the timeout.
    /// </summary>
    public FileInstallationMintLock(string lockFilePath)
    {
        _lockFilePath = lockFilePath ?? throw new ArgumentNullException(nameof(lockFilePath));
    }

    /// <summary>
    /// Fixed file name inside the given directory, so all processes sharing settings contend on one
    /// file.
    /// </summary>
    public static string ResolvePath(string settingsDirectory)
    {
        return Path.Combine(settingsDirectory, "planet-installation-mint.lock");
    }

    /// <inheritdoc />
    public async Task<IDisposable?> TryAcquireAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // A negative timeout becomes zero, meaning one attempt and no wait.
        var deadline = DateTime.UtcNow + (timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
        var delayMs = 25;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var dir = Path.GetDirectoryName(_lockFilePath);
                // An empty directory part means a bare file name, resolved against the current
                // directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // FileShare.None makes a second open fail with IOException while this stream is
                // open; that failure is the lock.
                var stream = new FileStream(
                    _lockFilePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.None);
                return new Handle(stream);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Waits grow 25, 50, 100, 200 ms and stay at 250 ms; the deadline is checked only
                // when a failure is caught.
                await Task.Delay(delayMs, ct);
                delayMs = Math.Min(delayMs * 2, 250);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(delayMs, ct);
                delayMs = Math.Min(delayMs * 2, 250);
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private sealed class Handle : IDisposable
    {
        /// <summary>
        /// Disposing the handle closes the stream, which releases the lock; double dispose is
        /// harmless.
        /// </summary>
        private FileStream? _stream;

        public Handle(FileStream stream) => _stream = stream;

        public void Dispose()
        {
            try { _stream?.Dispose(); } catch { /* ignore */ }
        }
    }
}
