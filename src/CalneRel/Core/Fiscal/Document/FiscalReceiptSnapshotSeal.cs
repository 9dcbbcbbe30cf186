using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>One bounded problem: the offending <paramref name="Field"/> and the human-readable <paramref name="Reason"/>.</summary>
public sealed record SnapshotProblem(string Field, string Reason);

/// <summary>
/// Result of opening a sealed snapshot: the snapshot when its text and digest agree, or a bounded problem.
/// </summary>
public sealed record SnapshotOpenResult(FiscalReceiptSnapshot? Snapshot, SnapshotProblem? Problem)
{
    public bool IsValid => Snapshot != null && Problem == null;

    public static SnapshotOpenResult Ok(FiscalReceiptSnapshot snapshot) => new(snapshot, null);

    public static SnapshotOpenResult Fail(string field, string reason) => new(null, new SnapshotProblem(field, reason));
}

/// <summary>
/// Seal + decode, side-effect-free. A row is opened only when its stored digest matches the SHA-256 of the
/// exact stored text AND the snapshot parses AND its embedded QR payload matches its own recorded digest; any
/// mismatch or unrecognized version yields a <see cref="SnapshotOpenResult"/> fault. Recomputation runs over
/// the exact stored characters, never a re-serialization.
/// </summary>
public static class FiscalReceiptSnapshotSeal
{
    /// <summary>Upper-case hex SHA-256 of the UTF-8 text.</summary>
    public static string ComputeHash(string canonicalText)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalText ?? "")));

    /// <summary>
    /// Checks run in a fixed order: presence, version, hash over the raw text, parse, then the QR
    /// digest. The text is parsed only after its digest matches.
    /// </summary>
    public static SnapshotOpenResult Open(string json, int version, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(json))
            return SnapshotOpenResult.Fail("Snapshot", "Receipt snapshot is missing for this coupon.");
        // Only version 1 is accepted; a newer or older version fails here even when its hash would
        // match.
        if (version != 1)
            return SnapshotOpenResult.Fail("Snapshot", $"Unsupported receipt snapshot version {version}; this build understands version {1}.");
        if (string.IsNullOrWhiteSpace(expectedHash))
            return SnapshotOpenResult.Fail("Snapshot", "Receipt snapshot hash is missing.");
        // The digest is compared ignoring case because ComputeHash emits upper-case hex while a
        // stored digest may be lower-case.
        if (!string.Equals(ComputeHash(json), expectedHash, StringComparison.OrdinalIgnoreCase))
            return SnapshotOpenResult.Fail("Snapshot", "Receipt snapshot hash does not match the stored text.");
        FiscalReceiptSnapshot snapshot;
        // Format exceptions become a failed result, so Open reports malformed text without
        // throwing.
        try
        {
            snapshot = FiscalReceiptSnapshotCodec.Deserialize(json);
        }
        catch (FiscalSnapshotFormatException ex)
        {
            return SnapshotOpenResult.Fail("Snapshot", ex.Message);
        }
        // A null QR payload is hashed as empty text, so it still has to match the recorded digest.
        if (!string.Equals(ComputeHash(snapshot.QrPayload ?? ""), snapshot.QrPayloadSha256, StringComparison.OrdinalIgnoreCase))
            return SnapshotOpenResult.Fail("QrPayload", "Stored QR payload does not match its recorded digest.");
        return SnapshotOpenResult.Ok(snapshot);
    }
}
