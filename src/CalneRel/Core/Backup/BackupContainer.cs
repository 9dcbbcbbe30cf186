using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Core.Backup;

/// <summary>
/// The verified contents of a backup: its manifest plus entry name → bytes,
/// each one already confirmed present and SHA-256-matching its manifest row.
/// </summary>
public sealed class BackupContainerContents
{
    public BackupManifest Manifest { get; init; } = new();

    /// <summary>Entry name → content. Names match <see cref="BackupEntry.Name"/> in the manifest.</summary>
    public IReadOnlyDictionary<string, byte[]> Entries { get; init; } = new Dictionary<string, byte[]>();
}

/// <summary>
/// Packs/unpacks the logical backup. The container is a standard zip (reusing
/// .NET's ZipArchive rather than hand-rolling ZIP64/stream-mode), which is then
/// sealed with the backup passphrase.
/// </summary>
public static class BackupContainer
{
    /// <summary>The manifest's own name inside the container — never listed IN its own entry table.</summary>
    public const string ManifestEntryName = "manifest.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Hard ceiling while READING a container back: a crafted zip declaring a
    // bogus entry or a decompression bomb must not be expanded without bound.
    private const long MaxUncompressedBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Assemble the container ZIP in memory — manifest first, then content — and seal it.
    /// </summary>
    /// <param name="manifest">
    /// Its <see cref="BackupManifest.Entries"/> list is rebuilt from
    /// <paramref name="entries"/> — callers supply the final bytes, not precomputed hashes.
    /// </param>
    public static byte[] Build(
        IReadOnlyDictionary<string, byte[]> entries,
        BackupManifest manifest,
        string passphrase)
    {
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        if (manifest is null) throw new ArgumentNullException(nameof(manifest));

        // Ordinal name order is deterministic.
        manifest.Entries = entries
            .OrderBy(e => e.Key, StringComparer.Ordinal)
            .Select(e => new BackupEntry
            {
                Name = e.Key,
                Size = e.Value?.Length ?? 0,
                Sha256 = Sha256Hex(e.Value),
            })
            .ToList();

        using var zipStream = new MemoryStream();
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The manifest is written before the content, while Open accepts any entry order.
            WriteZipEntry(zip, ManifestEntryName, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, Json)));
            foreach (var (name, bytes) in entries.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                WriteZipEntry(zip, name, bytes ?? Array.Empty<byte>());
            }
        }

        // Only the finished zip bytes are sealed. The archive must be disposed first, which is why
        // leaveOpen keeps the MemoryStream readable after the using block.
        return BackupCryptoEnvelope.Seal(zipStream.ToArray(), passphrase);
    }

    /// <summary>
    /// Decrypt, structurally validate, then exhaustively SHA-256-verify.
    /// <b>Either there is every entry the manifest promised — all present, all
    /// matching — or the whole open throws</b>: there is deliberately no "partial
    /// success" result shape.
    /// </summary>
    /// <exception cref="BackupCryptoException">Torn/truncated container, or any manifest/content mismatch.</exception>
    public static BackupContainerContents Open(byte[] sealedBytes, string passphrase)
    {
        var zipPlain = BackupCryptoEnvelope.Open(sealedBytes, passphrase);

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        BackupManifest? manifest = null;
        try
        {
            using var zipStream = new MemoryStream(zipPlain);
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);
            // Plus one leaves room for the manifest, which does not count towards MaxEntryCount.
            // An empty zip is rejected because it has no manifest.
            if (zip.Entries.Count == 0 || zip.Entries.Count > BackupContentPolicy.MaxEntryCount + 1)
                throw new BackupCryptoException("Backup has an unsupported number of entries.");

            var names = new HashSet<string>(StringComparer.Ordinal);
            long expandedTotal = 0;
            foreach (var entry in zip.Entries)
            {
                // Names are checked exactly as stored, with no normalising. So a duplicate, a
                // directory entry or any name outside the allow-list fails the open instead of
                // being mapped to another path.
                if (string.IsNullOrWhiteSpace(entry.FullName)
                    || entry.FullName.EndsWith("/", StringComparison.Ordinal)
                    || !names.Add(entry.FullName)
                    || !(string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal)
                        || BackupContentPolicy.IsAllowedEntryName(entry.FullName)))
                    throw new BackupCryptoException("Backup contains an unsupported entry.");

                long maxBytes = string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal)
                    ? BackupContentPolicy.MaxManifestBytes
                    : MaxUncompressedBytes;
                // Length is the size the zip declares, checked before decompressing. The
                // subtraction form keeps the running total from overflowing a long. For example,
                // with 500 MiB already counted, a 20 MiB entry fails because it would pass 512
                // MiB.
                if (entry.Length < 0 || entry.Length > maxBytes || expandedTotal > MaxUncompressedBytes - entry.Length)
                    throw new BackupCryptoException("Backup content exceeds the supported size.");
                expandedTotal += entry.Length;

                using var stream = entry.Open();
                using var out2 = new MemoryStream();
                stream.CopyTo(out2);
                var bytes = out2.ToArray();

                if (string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal))
                {
                    // The HashSet above already rejects a repeated name, so this only guards the
                    // manifest against being set twice.
                    if (manifest is not null)
                        throw new BackupCryptoException("Backup contains more than one manifest.");
                    manifest = JsonSerializer.Deserialize<BackupManifest>(bytes);
                }
                else
                {
                    entries[entry.FullName] = bytes;
                }
            }
        }
        catch (BackupCryptoException)
        {
            // Our own exceptions pass through unchanged so their specific message survives,
            // instead of being rewrapped as "unreadable".
            throw;
        }
        catch (Exception ex)
        {
            // A torn or crafted zip surfaces here as InvalidDataException etc.
            throw new BackupCryptoException("Backup container is unreadable: " + ex.Message);
        }

        if (manifest is null)
            throw new BackupCryptoException("Backup is missing its manifest.");
        // This final check holds all content in memory and only returns whole contents, so a
        // caller never sees a partly verified backup.
        if (!BackupContentPolicy.TryValidate(manifest, entries, out _))
            throw new BackupCryptoException("Backup has an unsupported or unsafe contents layout.");

        return new BackupContainerContents { Manifest = manifest, Entries = entries };
    }

    /// <summary>
    /// Which entries actually fail their manifest hash. Empty on a fully clean open.
    /// </summary>
    public static IReadOnlyList<string> VerifyIntegrity(BackupContainerContents contents)
    {
        var failed = new List<string>();
        // A null contents or manifest returns an empty list, the same result as a fully clean
        // open.
        if (contents?.Manifest?.Entries is null) return failed;
        foreach (var declared in contents.Manifest.Entries)
        {
            if (string.Equals(declared.Name, ManifestEntryName, StringComparison.Ordinal)) continue;
            // A declared entry with no bytes counts as failed. Entries present but not declared
            // are not reported here.
            if (!contents.Entries.TryGetValue(declared.Name, out var bytes)) { failed.Add(declared.Name); continue; }
            if (!string.Equals(Sha256Hex(bytes), declared.Sha256, StringComparison.OrdinalIgnoreCase))
                failed.Add(declared.Name);
        }
        return failed;
    }

    /// <summary>
    /// Uppercase hex. Comparisons use OrdinalIgnoreCase, so manifests written in lowercase still
    /// match.
    /// </summary>
    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data ?? Array.Empty<byte>()));

    private static void WriteZipEntry(ZipArchive zip, string name, byte[] data)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(data, 0, data.Length);
    }
}
