using System.Security.Cryptography;
using System.Text;
using CalneRel.Core.Audit;

namespace CalneRel.Services;

/// <summary>
/// One file per sealed block, encrypted with AES-GCM under a key kept in the secret store. A descriptor
/// written beside each file records the hashes of its plaintext and of its on-disk bytes, and descriptors
/// chain to one another, so a block that is altered or goes missing is detectable.
/// </summary>
public sealed class FileAuditArchiveSink : IAuditArchiveSink, IAuditArchiveVerifier
{
    /// <summary>
    /// Changing this name makes the next write mint a fresh key, and every archive already on disk
    /// becomes undecryptable.
    /// </summary>
    const string ArchiveKeyName = "telrador.audit.archive.key.v1";
    const int NonceLength = 12;
    const int TagLength = 16;

    private readonly string _directory;
    private readonly IStrictSecretStore _secrets;

    public FileAuditArchiveSink(string directory, IStrictSecretStore secrets)
    {
        _directory = directory;
        _secrets = secrets;
    }

    public async Task<AuditArchiveReceipt> WriteAsync(AuditArchiveBlock block, string databaseInstanceId, string? previousDescriptorHash)
    {
        ArgumentNullException.ThrowIfNull(block);
        Directory.CreateDirectory(_directory);

        var key = await GetOrCreateKeyAsync();

        // What is archived is only the canonical row material.
        var plaintext = Encoding.UTF8.GetBytes(string.Join("\n", block.Rows));
        var plaintextHash = Hash(plaintext);

        var encrypted = Encrypt(plaintext, key);
        // Hashing the plaintext would say nothing about whether the on-disk bytes were damaged.
        var fileHash = Hash(encrypted);

        // The file name comes only from the sequence range, so writing the same range again
        // replaces the earlier file and descriptor.
        var reference = AuditArchiveDescriptor.FileReferenceFor(block.FromSeq, block.ToSeq);
        var path = Path.Combine(_directory, reference);
        WriteAtomically(path, encrypted);

        // Read it straight back and compare, before the descriptor exists to vouch for it. Decrypting also
        // proves the key still opens what was written.
        var reread = await File.ReadAllBytesAsync(path);
        if (!string.Equals(Hash(reread), fileHash, StringComparison.Ordinal))
            throw new IOException($"Archive {reference} does not read back as it was written.");
        var decrypted = Decrypt(reread, key);
        if (!string.Equals(Hash(decrypted), plaintextHash, StringComparison.Ordinal))
            throw new IOException($"Archive {reference} does not decrypt to the block it describes.");

        var descriptor = new AuditArchiveDescriptor
        {
            DatabaseInstanceId = databaseInstanceId,
            FromSeq = block.FromSeq,
            ToSeq = block.ToSeq,
            RowCount = block.Rows.Count,
            FirstPrevHash = block.FirstPrevHash,
            LastRowHash = block.LastRowHash,
            PlaintextHash = plaintextHash,
            FileHash = fileHash,
            FileReference = reference,
            PreviousDescriptorHash = previousDescriptorHash ?? "",
            WrittenAtUtc = DateTime.UtcNow,
        };

        // The descriptor goes after the file it describes: a crash between the two leaves a block with no
        // descriptor, never a descriptor pointing at nothing.
        var descriptorPath = path + ".descriptor";
        WriteAtomically(descriptorPath, Encoding.UTF8.GetBytes(descriptor.ToCanonicalText()));

        return new AuditArchiveReceipt(reference, descriptor);
    }

    public bool Verify(AuditArchiveDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var path = Path.Combine(_directory, descriptor.FileReference);
        // A missing file counts as a failed verification, not an error, so the manifest walk
        // rejects the chain.
        if (!File.Exists(path)) return false;

        try
        {
            var bytes = File.ReadAllBytes(path);
            // Only the on-disk hash is compared here; decryption is not attempted, so this check
            // holds even without access to the key.
            return string.Equals(Hash(bytes), descriptor.FileHash, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public AuditArchiveDescriptor? ReadDescriptor(string reference)
    {
        var path = Path.Combine(_directory, reference + ".descriptor");
        if (!File.Exists(path)) return null;
        // An unparseable descriptor yields null just like a missing one, so callers cannot tell
        // the two apart.
        return AuditArchiveDescriptor.TryParse(File.ReadAllText(path));
    }

    public bool VerifyManifest(
        string databaseInstanceId,
        string manifestHeadHash,
        long floorSeq,
        string floorHash,
        string legacySeal)
    {
        // No head recorded means this instance has never archived anything; a descriptor that turns up without
        // one is an unrooted chain and must not read as a clean bill of health.
        if (string.IsNullOrEmpty(manifestHeadHash))
            return !Directory.Exists(_directory) ||
                   !Directory.EnumerateFiles(_directory, "*.descriptor").Any();
        // A recorded head with no archive directory means history that should exist is gone.
        if (!Directory.Exists(_directory)) return false;

        try
        {
            // The chain must walk from the head through descriptors that exist and whose files verify.
            var descriptorsByHeadHash = Directory
                .EnumerateFiles(_directory, "*.descriptor")
                .Select(File.ReadAllText)
                .Select(AuditArchiveDescriptor.TryParse)
                .Where(d => d is not null)
                .Cast<AuditArchiveDescriptor>()
                .ToDictionary(d => d.Hash(), StringComparer.Ordinal);

            var cursor = manifestHeadHash;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var continuations = new List<AuditArchiveDescriptor>();
            var legacySegments = 0;
            while (!string.IsNullOrEmpty(cursor))
            {
                // Revisiting a hash means the chain loops; without this check a cycle would walk
                // forever.
                if (!seen.Add(cursor) || !descriptorsByHeadHash.TryGetValue(cursor, out var step))
                    return false;
                if (!string.Equals(step.DatabaseInstanceId, databaseInstanceId, StringComparison.Ordinal) ||
                    !Verify(step))
                    return false;

                if (IsLegacyDescriptor(step))
                {
                    // A legacy base descriptor (the 0/0 marker) may appear at most once in the walk.
                    legacySegments++;
                }
                else
                {
                    continuations.Add(step);
                }
                cursor = step.PreviousDescriptorHash;
            }

            // seen.Count is at least one whenever a non-empty head got this far, so this mainly
            // rejects duplicate legacy bases.
            if (legacySegments > 1 || seen.Count == 0)
                return false;

            // With no continuation descriptors, only a single legacy base with no floor is accepted.
            if (continuations.Count == 0)
                return floorSeq == 0 && legacySegments == 1;

            // Blocks are checked in sequence order, not chain order, so contiguity holds however
            // the descriptors were linked. For example 1-100 then 101-250 passes; 1-100 then
            // 102-250 fails.
            continuations.Sort((left, right) => left.FromSeq.CompareTo(right.FromSeq));
            // The first continuation must start at row 1 and chain from the legacy seal, which
            // ties new blocks to the history sealed before archiving.
            if (continuations[0].FromSeq != 1 ||
                !string.Equals(continuations[0].FirstPrevHash, legacySeal, StringComparison.Ordinal))
            {
                return false;
            }

            for (var i = 1; i < continuations.Count; i++)
            {
                var previous = continuations[i - 1];
                var step = continuations[i];
                if (previous.ToSeq + 1 != step.FromSeq ||
                    !string.Equals(step.FirstPrevHash, previous.LastRowHash, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            var head = continuations[^1];
            // The newest block must end exactly at the recorded floor, so rows archived beyond or
            // short of it both fail.
            return head.ToSeq == floorSeq &&
                   string.Equals(head.LastRowHash, floorHash, StringComparison.Ordinal);
        }
        catch
        {
            // A descriptor that will not parse leaves sealed history somewhere no walk can reach.
            return false;
        }
    }

    public bool ContainsLegacyBlock(string databaseInstanceId, string manifestHeadHash, string legacySeal)
    {
        if (string.IsNullOrEmpty(manifestHeadHash) || !Directory.Exists(_directory))
            return false;

        try
        {
            var descriptorsByHeadHash = Directory
                .EnumerateFiles(_directory, "*.descriptor")
                .Select(File.ReadAllText)
                .Select(AuditArchiveDescriptor.TryParse)
                .Where(d => d is not null)
                .Cast<AuditArchiveDescriptor>()
                .ToDictionary(d => d.Hash(), StringComparer.Ordinal);

            var cursor = manifestHeadHash;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (!string.IsNullOrEmpty(cursor))
            {
                if (!seen.Add(cursor) || !descriptorsByHeadHash.TryGetValue(cursor, out var step))
                    return false;
                if (!string.Equals(step.DatabaseInstanceId, databaseInstanceId, StringComparison.Ordinal) ||
                    !Verify(step))
                    return false;
                // Only a 0/0 descriptor whose first and last hashes both equal the seal counts; a
                // walk that ends without one reports false.
                if (IsLegacyDescriptor(step) &&
                    string.Equals(step.FirstPrevHash, legacySeal, StringComparison.Ordinal) &&
                    string.Equals(step.LastRowHash, legacySeal, StringComparison.Ordinal))
                {
                    return true;
                }
                cursor = step.PreviousDescriptorHash;
            }
        }
        catch
        {
        }

        return false;
    }

    static bool IsLegacyDescriptor(AuditArchiveDescriptor descriptor) =>
        descriptor.FromSeq == 0 &&
        descriptor.ToSeq == 0;

    /// <summary>
    /// The archive key lives in the secret store and is generated once.
    /// </summary>
    async Task<byte[]> GetOrCreateKeyAsync()
    {
        // Turning an unreadable key into a new one would strand every file already on disk: the new key
        // cannot authenticate ciphertext sealed to the old one.
        var read = await _secrets.ReadAsync(ArchiveKeyName);
        // Unreadable differs from absent: only a store that reports nothing is there may receive a
        // new key.
        if (read.Outcome == SecureReadOutcome.Unreadable)
            throw new InvalidOperationException(
                "The audit archive key could not be READ. Refusing to archive rather than mint a new key.");
        if (read.Outcome == SecureReadOutcome.Found && !string.IsNullOrWhiteSpace(read.Value))
            return Convert.FromBase64String(read.Value);

        // Thirty-two random bytes give an AES-256 key.
        var fresh = RandomNumberGenerator.GetBytes(32);
        await _secrets.WriteAsync(ArchiveKeyName, Convert.ToBase64String(fresh));

        // Read it back rather than trusting the write: an archive encrypted under a key that was never
        // actually stored would be unreadable on the next restart.
        var confirmed = await _secrets.ReadAsync(ArchiveKeyName);
        if (confirmed.Outcome != SecureReadOutcome.Found ||
            !string.Equals(confirmed.Value, Convert.ToBase64String(fresh), StringComparison.Ordinal))
            throw new InvalidOperationException("The audit archive key did not survive being written.");

        return fresh;
    }

    static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        // 12-byte nonce, 16-byte tag, ciphertext — the length of each part is not negotiable, it is what
        // Decrypt splits the file on.
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // The layout is nonce, tag, ciphertext; a 1,000-byte block is stored as 12 + 16 + 1,000 =
        // 1,028 bytes.
        var output = new byte[NonceLength + TagLength + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, output, 0, NonceLength);
        Buffer.BlockCopy(tag, 0, output, NonceLength, TagLength);
        Buffer.BlockCopy(ciphertext, 0, output, NonceLength + TagLength, ciphertext.Length);
        return output;
    }

    static byte[] Decrypt(byte[] stored, byte[] key)
    {
        var nonce = stored.AsSpan(0, NonceLength).ToArray();
        var tag = stored.AsSpan(NonceLength, TagLength).ToArray();
        var ciphertext = stored.AsSpan(NonceLength + TagLength).ToArray();
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagLength);
        // A wrong key or altered byte makes AesGcm throw rather than return plaintext, so the
        // write fails before any descriptor is written.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    static void WriteAtomically(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        // Readers see either the old file or the complete new one, never a half-written file; a
        // crash can leave only the .tmp behind.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Base64 of SHA-256 is 44 characters; descriptors and the manifest compare these strings
    /// ordinally, so the encoding must not change.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToBase64String(SHA256.HashData(bytes));
}
