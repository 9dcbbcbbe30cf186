using System;
using System.IO;
using System.Threading.Tasks;
using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Printing;

/// <summary>
/// Content-addressed bytes of coupon templates and pinned, already-converted
/// coupon images.
/// </summary>
public sealed class CouponAssetStore
{
    private const string FolderName = "coupon-assets";

    private readonly string _root;

    public CouponAssetStore(string dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
            throw new ArgumentException("A data directory is required.", nameof(dataDirectory));
        _root = Path.Combine(dataDirectory, FolderName);
    }

    /// <summary>
    /// Stores bytes under their own digest and returns it. Same bytes,
    /// same digest; bytes whose digest already exists are not written again.
    /// </summary>
    public async Task<string?> PutAsync(byte[] bytes)
    {
        // A null digest means the bytes could not be addressed, and nothing is written.
        var digest = CouponAssetDigest.Of(bytes);
        if (digest == null) return null;
        Directory.CreateDirectory(_root);
        var path = PathFor(digest);
        // Content addressing makes an existing file with this name hold the same bytes, so it is
        // kept untouched.
        if (File.Exists(path)) return digest;
        // A unique staging name lets two writers of the same bytes stage at once without sharing a
        // temp file.
        var staging = Path.Combine(_root, digest + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(staging, bytes);
            // Overwrite is needed because another writer may have moved the same digest in after
            // the existence check; either copy holds identical bytes.
            File.Move(staging, path, overwrite: true);
        }
        finally
        {
            // The staging file is left behind only when the write or move failed; deletion is best
            // effort.
            if (File.Exists(staging))
            {
                try { File.Delete(staging); } catch { /* stale temp file */ }
            }
        }
        return digest;
    }

    public async Task<byte[]?> TryGetAsync(string digest)
    {
        // An empty digest is answered as absent rather than mapped to a file name.
        if (string.IsNullOrWhiteSpace(digest)) return null;
        var path = PathFor(digest);
        if (!File.Exists(path)) return null;
        try
        {
            return await File.ReadAllBytesAsync(path);
        }
        catch (Exception)
        {
            // Bytes we cannot read back are unavailable, never garbage.
            return null;
        }
    }

    private string PathFor(string digest) => Path.Combine(_root, digest + ".bin");
}
