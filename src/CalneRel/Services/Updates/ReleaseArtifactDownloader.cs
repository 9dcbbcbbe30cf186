using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Downloads the release artifact into a CURRENT-USER scratch directory.
///
/// This is a staging store only. Authenticity is never decided here: the bytes
/// are measured and parked, and <see cref="Core.Updates.ReleaseVerifier"/> then
/// checks the published release-key signature over the manifest, which pins
/// this exact size and SHA-256 <see cref="Core.Updates.ArtifactDownloadPolicy"/>.
/// A mismatch discards the file unpromoted.
///
/// Isolation mirrors <see cref="ReleaseManifestClient"/>: redirects are never
/// followed (the same-host check runs on the exact URL we were handed, so a
/// hostile 302 is refused before its target answers a single byte), revocation
/// checking stays on, and the server-pinned size caps the transfer so a hostile
/// origin cannot fill the disk. A dishonest, missing or over-long
/// Content-Length cannot lose: the reader stops past the pinned size and demands a hash.
/// </summary>
public sealed class ReleaseArtifactDownloader : IReleaseArtifactDownloader
{
    private readonly ReleaseUpdateOptions _options;
    private readonly string _directory;
    private readonly Func<HttpMessageHandler>? _handlerFactory;

    public ReleaseArtifactDownloader(
        ReleaseUpdateOptions options,
        string downloadDirectory,
        Func<HttpMessageHandler>? handlerFactory = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _directory = downloadDirectory ?? throw new ArgumentNullException(nameof(downloadDirectory));
        _handlerFactory = handlerFactory;
    }

    public string? ExpectedPathFor(ReleaseManifestPayload payload)
    {
        var name = ArtifactDownloadPolicy.LocalFileName(payload);
        return name is null ? null : Path.Combine(_directory, name);
    }

    public async Task<ArtifactDownloadResult> DownloadAsync(
        ReleaseManifestPayload payload,
        IProgress<ArtifactDownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var finalName = ArtifactDownloadPolicy.LocalFileName(payload);
        var partName  = ArtifactDownloadPolicy.QuarantineFileName(payload);
        if (finalName is null || partName is null)
            return ArtifactDownloadResult.Fail("update.unsupported_artifact_platform");

        if (ArtifactDownloadPolicy.AcceptableSize(payload.ArtifactSizeBytes) is not { } expectedBytes)
            return ArtifactDownloadResult.Fail("update.artifact_size_refused");

        // Belt on top of the verifier's invariant: a manifest that names some
        // other host is refused before a socket is opened, let alone trusted.
        if (!_options.ArtifactPolicy().IsAcceptable(payload.ArtifactUrl))
            return ArtifactDownloadResult.Fail("update.untrusted_artifact_url");

        string finalPath;
        string partPath;
        try
        {
            Directory.CreateDirectory(_directory);
            finalPath = Path.Combine(_directory, finalName);
            partPath  = Path.Combine(_directory, partName);
            TryDelete(partPath); // an abandoned quarantine is never promoted
        }
        catch (Exception)
        {
            return ArtifactDownloadResult.Fail("update.artifact_unwritable");
        }

        try
        {
            // The handler is created here but the client is told not to dispose it, so this using
            // is what releases it; an injected handler is disposed the same way.
            using var handler = _handlerFactory?.Invoke() ?? DefaultHandler();
            using var client = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan // cancellation drives this
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MimeNia-Update/1.0");

            using var response = await client
                .GetAsync(payload.ArtifactUrl!, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            var code = (int)response.StatusCode;
            // Auto-redirect is off in the default handler, so a 3xx arrives here as a response; it
            // fails without the Location target ever being requested.
            if (code is >= 300 and <= 399) return ArtifactDownloadResult.Fail("update.untrusted_redirect");
            if (!response.IsSuccessStatusCode)
                return ArtifactDownloadResult.Fail(
                    (int)response.StatusCode >= 500 ? "update.server_outage" : "update.not_reached");

            // A Content-Length above the pinned size fails before any byte is read. A smaller or
            // missing header proceeds, and the byte count in WriteAndHashAsync decides.
            if (response.Content.Headers.ContentLength is { } announced && announced > expectedBytes)
                return ArtifactDownloadResult.Fail("update.artifact_too_long");

            var (error, digest) = await WriteAndHashAsync(
                response, partPath, expectedBytes, progress, ct).ConfigureAwait(false);
            // The writer reports an error without deleting, so the quarantine is removed here.
            if (error is not null) { TryDelete(partPath); return ArtifactDownloadResult.Fail(error); }

            if (!ArtifactDownloadPolicy.DigestMatches(payload.ArtifactSha256, digest!))
            {
                // Divergent bytes never stay on the disk as "verified".
                TryDelete(partPath);
                return ArtifactDownloadResult.Fail("update.artifact_digest_mismatch");
            }

            // Promotion happens only after size and digest both match, and overwrite replaces any
            // earlier artifact under the same final name.
            try { File.Move(partPath, finalPath, overwrite: true); }
            catch (Exception)
            {
                TryDelete(partPath);
                return ArtifactDownloadResult.Fail("update.artifact_unwritable");
            }

            return ArtifactDownloadResult.Success(finalPath, digest!);
        }
        catch (OperationCanceledException)
        {
            TryDelete(partPath);
            return ArtifactDownloadResult.Fail("update.download_cancelled");
        }
        catch (HttpRequestException)
        {
            TryDelete(partPath);
            return ArtifactDownloadResult.Fail("update.offline");
        }
        catch (IOException)
        {
            TryDelete(partPath);
            return ArtifactDownloadResult.Fail("update.artifact_unwritable");
        }
        catch (Exception)
        {
            // Any other failure is reported as a server outage, and the quarantine is still
            // removed.
            TryDelete(partPath);
            return ArtifactDownloadResult.Fail("update.server_outage");
        }
    }

    /// <summary>
    /// Measures the promoted artifact again right before it is handed on, so a
    /// file that was removed, resized or altered since the download is refused.
    /// </summary>
    public async Task<ArtifactDownloadResult> VerifyOnDiskAsync(
        ReleaseManifestPayload payload,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var path = ExpectedPathFor(payload);
        if (path is null)
            return ArtifactDownloadResult.Fail("update.unsupported_artifact_platform");

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return ArtifactDownloadResult.Fail("update.artifact_changed_before_handoff");
            // Size is compared before hashing, so a resized file fails without being read.
            if (info.Length != payload.ArtifactSizeBytes)
                return ArtifactDownloadResult.Fail("update.artifact_changed_before_handoff");

            using var hash = System.Security.Cryptography.IncrementalHash
                .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

            // FileShare.Read lets other readers open the file while it is hashed but refuses
            // writers.
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                     FileShare.Read, bufferSize: 64 * 1024, useAsync: true))
            {
                var chunk = new byte[64 * 1024];
                int read;
                while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
                    hash.AppendData(chunk, 0, read);
            }

            var digest = ArtifactDownloadPolicy.ToHex(hash.GetHashAndReset());
            return ArtifactDownloadPolicy.DigestMatches(payload.ArtifactSha256, digest)
                ? ArtifactDownloadResult.Success(path, digest)
                : ArtifactDownloadResult.Fail("update.artifact_changed_before_handoff");
        }
        catch (OperationCanceledException)
        {
            return ArtifactDownloadResult.Fail("update.download_cancelled");
        }
        catch (Exception)
        {
            return ArtifactDownloadResult.Fail("update.artifact_unwritable");
        }
    }

    /// <summary>
    /// Streams the body to <paramref name="partPath"/>, refusing the moment it
    /// exceeds the server-pinned size and hashing every byte as it lands (no
    /// second pass over the file). Returns either the lower-cased hex digest or a
    /// result code — never both — so the caller discards the quarantine itself.
    /// </summary>
    private static async Task<(string? Error, string? Digest)> WriteAndHashAsync(
        HttpResponseMessage response,
        string partPath,
        long expectedBytes,
        IProgress<ArtifactDownloadProgress>? progress,
        CancellationToken ct)
    {
        using var hash = System.Security.Cryptography.IncrementalHash
            .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        long written = 0;

        await using var source = await response.Content
            .ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (var sink = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                                               FileShare.None, bufferSize: 64 * 1024, useAsync: true))
        {
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = await source.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                written += read;
                // The count is checked before the write, so the part file never holds more than
                // expectedBytes. With a pinned size of 1000, a first 1024-byte chunk fails with
                // nothing written.
                if (written > expectedBytes) return ("update.artifact_too_long", null);

                await sink.WriteAsync(chunk.AsMemory(0, read), ct).ConfigureAwait(false);
                hash.AppendData(chunk, 0, read);
                progress?.Report(new ArtifactDownloadProgress(written, expectedBytes));
            }

            // Flush happens inside the sink's scope so every byte is on disk before the length
            // check and the digest.
            await sink.FlushAsync(ct).ConfigureAwait(false);
        }

        // A body that ends early is refused even though its bytes hashed cleanly; a short file can
        // never reach the digest comparison.
        if (written != expectedBytes) return ("update.artifact_truncated", null);
        return (null, ArtifactDownloadPolicy.ToHex(hash.GetHashAndReset()));
    }

    private static HttpClientHandler DefaultHandler() => new()
    {
        AllowAutoRedirect = false,
        CheckCertificateRevocationList = true
    };

    private static void TryDelete(string path)
    {
        // Failure to delete is swallowed so that cleanup never replaces the result code being
        // returned.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
