using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Backup;

/// <summary>
/// The passphrase seal around a backup container: a fixed header (magic, version, PBKDF2 salt and
/// iteration count, AES-GCM nonce and tag) followed by the AES-256-GCM ciphertext. The header is
/// authenticated with the content, so a changed byte anywhere fails the open.
/// </summary>
public static class BackupCryptoEnvelope
{
    private static readonly byte[] Magic = "MNBK"u8.ToArray();
    private const byte Version = 1;
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int KeyBytes = 32;
    private const int Iterations = 310_000;
    private const int HeaderBytes = 4 + 1 + SaltBytes + 4 + NonceBytes + TagBytes;

    /// <summary>Largest file the pickers read in: the container's own expansion ceiling plus the header.</summary>
    public const long MaxSealedBytes = 512L * 1024 * 1024 + HeaderBytes;

    public static byte[] Seal(byte[] plain, string passphrase)
    {
        if (plain is null) throw new ArgumentNullException(nameof(plain));
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("A passphrase is required.", nameof(passphrase));

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var output = new byte[HeaderBytes + plain.Length];
        WriteHeader(output, salt, Iterations, nonce);

        var key = DeriveKey(passphrase, salt, Iterations);
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Encrypt(nonce, plain, output.AsSpan(HeaderBytes), output.AsSpan(HeaderBytes - TagBytes, TagBytes),
                output.AsSpan(0, HeaderBytes - TagBytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        return output;
    }

    /// <exception cref="BackupCryptoException">Not a backup, a wrong passphrase, or changed bytes.</exception>
    public static byte[] Open(byte[] sealedBytes, string passphrase)
    {
        if (!LooksLikeBackup(sealedBytes))
            throw new BackupCryptoException("The file is not a backup.");
        if (string.IsNullOrEmpty(passphrase))
            throw new BackupCryptoException("The passphrase is wrong or the backup is damaged.");

        var salt = sealedBytes.AsSpan(5, SaltBytes).ToArray();
        var iterations = BitConverter.ToInt32(sealedBytes, 5 + SaltBytes);
        if (iterations <= 0 || iterations > 10 * Iterations)
            throw new BackupCryptoException("The backup header is damaged.");
        var nonce = sealedBytes.AsSpan(5 + SaltBytes + 4, NonceBytes);
        var tag = sealedBytes.AsSpan(HeaderBytes - TagBytes, TagBytes);
        var cipher = sealedBytes.AsSpan(HeaderBytes);
        var plain = new byte[cipher.Length];

        var key = DeriveKey(passphrase, salt, iterations);
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(nonce, cipher, tag, plain, sealedBytes.AsSpan(0, HeaderBytes - TagBytes));
        }
        catch (CryptographicException)
        {
            // AES-GCM cannot tell a wrong passphrase from a changed byte: both fail the tag.
            throw new BackupCryptoException("The passphrase is wrong or the backup is damaged.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        return plain;
    }

    /// <summary>Reads a picked file into memory, refusing one larger than any backup can be.</summary>
    public static async Task<byte[]> ReadBoundedAsync(Stream stream)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxSealedBytes)
                throw new BackupCryptoException("The file is too large to be a backup.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>A format check only: the magic, version and a whole header.</summary>
    public static bool LooksLikeBackup(byte[]? bytes)
        => bytes is not null
           && bytes.Length >= HeaderBytes
           && bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)
           && bytes[4] == Version;

    private static void WriteHeader(byte[] output, byte[] salt, int iterations, byte[] nonce)
    {
        Magic.CopyTo(output, 0);
        output[4] = Version;
        salt.CopyTo(output, 5);
        BitConverter.TryWriteBytes(output.AsSpan(5 + SaltBytes, 4), iterations);
        nonce.CopyTo(output, 5 + SaltBytes + 4);
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, KeyBytes);
}
