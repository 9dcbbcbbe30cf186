using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>Thrown when a snapshot's text is not a well-formed snapshot document; the caller folds this into the bounded SnapshotOpenResult contract.</summary>
public sealed class FiscalSnapshotFormatException : Exception
{
    public FiscalSnapshotFormatException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// System.Text.Json codec for the snapshot. Output is compact and every member is written
/// (<see cref="JsonIgnoreCondition.Never"/>), so serializing the same value always yields the same text and
/// equivalence is decided over that text.
/// </summary>
public static class FiscalReceiptSnapshotCodec
{
    /// <summary>
    /// Serialize and Deserialize share these options, so any change alters the exact text and
    /// therefore every seal digest computed from it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        // Records are declared with their JSON names, so no naming policy is applied.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        // Non-ASCII text (item names and the like) is written as-is rather than as \u escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string Serialize(FiscalReceiptSnapshot snapshot)
    {
        // A null snapshot fails fast here instead of being written out as the JSON literal null.
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        return JsonSerializer.Serialize(snapshot, Options);
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> serialize to identical JSON.</summary>
    public static bool AreEquivalent(FiscalReceiptSnapshot a, FiscalReceiptSnapshot b)
        => string.Equals(Serialize(a), Serialize(b), StringComparison.Ordinal);

    /// <summary>Reads snapshot text. Throws <see cref="FiscalSnapshotFormatException"/> on empty or malformed input; tampering is detected by the seal hash, not here.</summary>
    public static FiscalReceiptSnapshot Deserialize(string json)
    {
        // Blank or whitespace-only text is reported as a format problem before the parser sees it.
        if (string.IsNullOrWhiteSpace(json))
            throw new FiscalSnapshotFormatException("Receipt snapshot is empty.");
        try
        {
            // The JSON literal null parses without error but yields no snapshot, so it is turned
            // into a format exception too.
            return JsonSerializer.Deserialize<FiscalReceiptSnapshot>(json, Options)
                ?? throw new FiscalSnapshotFormatException("Receipt snapshot deserialized to null.");
        }
        catch (JsonException ex)
        {
            // Parser errors are rewrapped so callers only need to catch the one snapshot format
            // exception.
            throw new FiscalSnapshotFormatException("Receipt snapshot is not valid JSON.", ex);
        }
    }
}
