/*
 * Builds the canonical text of SALE, RETURN and CANCEL commands and the SHA-256 hex digests of
 * that text. Each canonicalizer writes its schema tag first and then the business fields in a
 * fixed order through Token. Free text is trimmed and NFC-normalized, codes are trimmed and
 * upper-cased invariantly, and amounts go through NormalizeDecimal. The envelope variants take
 * that business text and append the message id, creation time, the command's own source triple and
 * result mode (sale also catalog policy) before hashing. Equal business content with different
 * envelopes therefore gives the same business hash but different envelope hashes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Connector;

/// <summary>
/// The canonical byte form SALE, RETURN and CANCEL commands are hashed and signed under. A locally
/// invented elastic encoding would break the signature in production.
///
/// Every token is a byte-length-prefixed, comma-terminated string. A prefixed token cannot merge with
/// its neighbour: the decoder reads exactly N bytes and then expects the separator, so changing either
/// the length or the content always changes the canonical text.
/// </summary>
public static class CanonicalPayload
{
    /// <summary>
    /// Because the tag is the first token, sale, return and cancel texts whose other fields happen
    /// to match still never produce the same text.
    /// </summary>
    private const string SchemaTag = "TELRADOR.Connector.SALE/1.0";
    private const string ReturnSchemaTag = "TELRADOR.Connector.RETURN/1.0";
    private const string CancelSchemaTag = "TELRADOR.Connector.CANCEL/1.0";

    public static string Canonicalize(SaleCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        var sb = new StringBuilder(256);
        Token(sb, SchemaTag);
        Token(sb, CanonicalEncoding.Upper(command.Operation));
        Token(sb, CanonicalEncoding.Upper(command.Currency));
        Token(sb, CanonicalEncoding.Text(command.Operator?.Id));
        Token(sb, CanonicalEncoding.Text(command.Operator?.DisplayName));
        Token(sb, CanonicalEncoding.Text(command.Customer?.Name));
        Token(sb, CanonicalEncoding.Text(command.Customer?.TaxId));
        Token(sb, CanonicalEncoding.NormalizeDecimal(command.TotalGross));
        // A null Lines list is written as a count of 0 with no line tokens; lines keep the order
        // they arrive in and are not sorted.
        var lines = command.Lines ?? Array.Empty<SaleLineV1>();
        Token(sb, lines.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var l in lines)
        {
            // A null entry still writes all nine tokens, each empty ("0:,"), so the lines after it
            // keep their fixed positions.
            Token(sb, CanonicalEncoding.Text(l?.LineId));
            Token(sb, CanonicalEncoding.Text(l?.ExternalId));
            Token(sb, CanonicalEncoding.Text(l?.Code));
            Token(sb, CanonicalEncoding.Text(l?.Name));
            Token(sb, CanonicalEncoding.Upper(l?.TaxCode));
            Token(sb, CanonicalEncoding.Upper(l?.Unit));
            Token(sb, CanonicalEncoding.Upper(l?.Category));
            Token(sb, CanonicalEncoding.NormalizeDecimal(l?.UnitPriceGross));
            Token(sb, CanonicalEncoding.NormalizeDecimal(l?.Quantity));
            Token(sb, CanonicalEncoding.NormalizeDecimal(l?.DiscountGross));
            Token(sb, CanonicalEncoding.NormalizeDecimal(l?.LineTotalGross));
        }
        // Payments are normalized first and then sorted by method, then amount, both ordinal, so
        // their input order does not affect the hash; e.g. [card "10.50", cash "5.0"] and [CASH
        // "5", CARD "10.5"] both write 2, CARD, 10.5, CASH, 5.
        var pays = (command.Payments ?? Array.Empty<SalePaymentV1>())
            .Select(p => (Method: CanonicalEncoding.Upper(p?.Method), Amount: CanonicalEncoding.NormalizeDecimal(p?.Amount)))
            .OrderBy(p => p.Method, StringComparer.Ordinal)
            .ThenBy(p => p.Amount, StringComparer.Ordinal)
            .ToList();
        Token(sb, pays.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var p in pays)
        {
            Token(sb, p.Method);
            Token(sb, p.Amount);
        }
        return sb.ToString();
    }

    public static string Sha256Hex(SaleCommandV1 command)
        => CanonicalEncoding.Sha256Hex(Canonicalize(command));

    /// <summary>
    /// The envelope-native cache identity: SHA-256 over the canonical BUSINESS payload extended with
    /// the ORDERED envelope tail messageId, createdAt, own source triple, the uppercase ResultMode and
    /// the uppercase CatalogPolicy.
    /// </summary>
    public static string EnvelopeSha256Hex(SaleCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        // The envelope text is the full business text plus a tail, so any business change also
        // changes this hash, and the tail order below is part of the contract.
        var sb = new StringBuilder(Canonicalize(command));
        Token(sb, CanonicalEncoding.Text(command.MessageId));
        Token(sb, CanonicalEncoding.Text(command.CreatedAt));
        // The sale uses its own Source here; unlike return and cancel, it has no OriginalSource in
        // the business part.
        Token(sb, CanonicalEncoding.Text(command.Source?.System));
        Token(sb, CanonicalEncoding.Text(command.Source?.InstanceId));
        Token(sb, CanonicalEncoding.Text(command.Source?.DocumentId));
        Token(sb, CanonicalEncoding.Upper(command.ResultMode));
        // Only the sale envelope ends with CatalogPolicy; return and cancel envelopes stop after
        // ResultMode.
        Token(sb, CanonicalEncoding.Upper(command.CatalogPolicy));
        return CanonicalEncoding.Sha256Hex(sb.ToString());
    }

    // Byte-length-prefixed and comma-terminated: 22:TELRADOR.Connector.SALE/1.0,4:SALE,3:HUF,…
    private static void Token(StringBuilder sb, string value) => CanonicalEncoding.AppendToken(sb, value);

    /// <summary>
    /// Return text repeats the sale's header fields, then identifies the returned document by its
    /// original source triple and reason, and lists only original line ids with returned
    /// quantities, with no prices or totals.
    /// </summary>
    public static string CanonicalizeReturn(ReturnCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        var sb = new StringBuilder(256);
        Token(sb, ReturnSchemaTag);
        Token(sb, CanonicalEncoding.Upper(command.Operation));
        Token(sb, CanonicalEncoding.Upper(command.Currency));
        Token(sb, CanonicalEncoding.Text(command.Operator?.Id));
        Token(sb, CanonicalEncoding.Text(command.Operator?.DisplayName));
        // OriginalSource belongs to the signed business payload, while the command's own Source is
        // added only by the envelope tail.
        AppendSource(sb, command.OriginalSource);
        Token(sb, CanonicalEncoding.Text(command.Reason));
        var lines = command.Lines ?? Array.Empty<ReturnLineV1>();
        Token(sb, lines.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var l in lines)
        {
            Token(sb, CanonicalEncoding.Text(l?.OriginalLineId));
            Token(sb, CanonicalEncoding.NormalizeDecimal(l?.ReturnedQuantity));
        }
        return sb.ToString();
    }

    public static string ReturnSha256Hex(ReturnCommandV1 command)
        => CanonicalEncoding.Sha256Hex(CanonicalizeReturn(command));

    public static string ReturnEnvelopeSha256Hex(ReturnCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        var sb = new StringBuilder(CanonicalizeReturn(command));
        AppendEnvelope(sb, command.MessageId, command.CreatedAt, command.Source, command.ResultMode);
        return CanonicalEncoding.Sha256Hex(sb.ToString());
    }

    /// <summary>
    /// Cancel text is the return layout without any line block: it ends after the reason token.
    /// </summary>
    public static string CanonicalizeCancel(CancelCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        var sb = new StringBuilder(192);
        Token(sb, CancelSchemaTag);
        Token(sb, CanonicalEncoding.Upper(command.Operation));
        Token(sb, CanonicalEncoding.Upper(command.Currency));
        Token(sb, CanonicalEncoding.Text(command.Operator?.Id));
        Token(sb, CanonicalEncoding.Text(command.Operator?.DisplayName));
        AppendSource(sb, command.OriginalSource);
        Token(sb, CanonicalEncoding.Text(command.Reason));
        return sb.ToString();
    }

    public static string CancelSha256Hex(CancelCommandV1 command)
        => CanonicalEncoding.Sha256Hex(CanonicalizeCancel(command));

    public static string CancelEnvelopeSha256Hex(CancelCommandV1 command)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        var sb = new StringBuilder(CanonicalizeCancel(command));
        AppendEnvelope(sb, command.MessageId, command.CreatedAt, command.Source, command.ResultMode);
        return CanonicalEncoding.Sha256Hex(sb.ToString());
    }

    /// <summary>
    /// A null source writes three empty tokens, so it canonicalizes the same as a source whose
    /// three fields are null, empty or whitespace.
    /// </summary>
    private static void AppendSource(StringBuilder sb, CommandSource? source)
    {
        Token(sb, CanonicalEncoding.Text(source?.System));
        Token(sb, CanonicalEncoding.Text(source?.InstanceId));
        Token(sb, CanonicalEncoding.Text(source?.DocumentId));
    }

    /// <summary>
    /// The tail order is messageId, createdAt, System, InstanceId, DocumentId, ResultMode, the same
    /// order the sale envelope writes inline before its CatalogPolicy.
    /// </summary>
    private static void AppendEnvelope(StringBuilder sb, string? messageId, string? createdAt, CommandSource? ownSource, string? resultMode)
    {
        Token(sb, CanonicalEncoding.Text(messageId));
        Token(sb, CanonicalEncoding.Text(createdAt));
        AppendSource(sb, ownSource);
        Token(sb, CanonicalEncoding.Upper(resultMode));
    }
}
