/*
 * Converts a validated connector SALE command into a pending, unsent transaction with items and
 * persists it. The factory parses the command's decimal strings, splits each gross line total into
 * net and tax by VAT code, sums the totals and serialises the payments to JSON. The store writes
 * the transaction and its items in one database call and keys reads on the integration inbox id. A
 * create that fails while a row for that inbox already exists returns that row.
 */
using System.Globalization;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

public sealed record ConnectorSaleSnapshot(Transaction Transaction, List<TransactionItem> Items);

public sealed record ConnectorPaymentSnapshot(string Method, decimal Amount);

public static class ConnectorSaleSnapshotFactory
{
    private static readonly JsonSerializerOptions PaymentJsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    public static ConnectorSaleSnapshot Build(
        int inboxId,
        SaleCommandV1 command,
        DateTime issuedAtUtc,
        IReadOnlyDictionary<string, int>? productIdsByLineId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Non-UTC timestamps are rejected; the UTC value is kept as FiscalIssuedAtUtc and
        // converted for the local dates.
        if (issuedAtUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Timestamp must have DateTimeKind.Utc.", nameof(issuedAtUtc));
        // Both lists must be non-empty, which also keeps the First() call that picks the primary
        // payment from throwing.
        if (command.Lines is not { Count: > 0 } || command.Payments is not { Count: > 0 })
            throw new ArgumentException("Validated SALE command must contain lines and payments.", nameof(command));

        // Local Kosovo wall-clock time from the UTC instant; it dates every item, the transaction
        // and its number.
        var createdDate = FiscalInstant.ToKosovo(issuedAtUtc).DateTime;

        var items = new List<TransactionItem>(command.Lines.Count);
        decimal subTotalNet = 0m;
        decimal taxTotal = 0m;
        decimal discountTotal = 0m;

        foreach (var line in command.Lines)
        {
            var sourceId = CanonicalEncoding.Text(line.LineId);
            var gross = Parse(line.UnitPriceGross);
            var quantity = Parse(line.Quantity);
            var lineTotalGross = Parse(line.LineTotalGross);
            // A blank discount counts as zero; every other amount must parse or the build throws.
            var discountGross = string.IsNullOrWhiteSpace(line.DiscountGross) ? 0m : Parse(line.DiscountGross);
            var code = CanonicalEncoding.Upper(line.TaxCode);
            var fraction = TaxFraction(code);
            // Zero-rate codes keep the whole line total as net; otherwise net is the rounded gross
            // divided by one plus the fraction and tax is the remainder, e.g. 11.80 under E gives
            // net 10.00 and tax 1.80.
            var net = fraction == 0m ? lineTotalGross : FiscalMath.RoundCents(lineTotalGross / (1m + fraction));
            var tax = lineTotalGross - net;

            // Stays 0 when no map is given or the line id is not in it.
            int productId = 0;
            if (productIdsByLineId is not null)
                productIdsByLineId.TryGetValue(sourceId, out productId);

            // ProductCode falls back to the external id when the line's code is empty after
            // CanonicalEncoding.Text.
            var item = new TransactionItem
            {
                ProductId = productId,
                SourceLineId = sourceId,
                ExternalProductId = CanonicalEncoding.Text(line.ExternalId),
                ProductCode = CanonicalEncoding.Text(line.Code).Length > 0 ? CanonicalEncoding.Text(line.Code) : CanonicalEncoding.Text(line.ExternalId),
                ProductName = CanonicalEncoding.Text(line.Name),
                Quantity = quantity,
                UnitPrice = FiscalMath.GrossToNetUnitPrice(gross, fraction),
                UnitPriceGross = gross,
                DiscountGross = discountGross,
                LineTotalGross = lineTotalGross,
                Unit = CanonicalEncoding.Upper(line.Unit),
                CategoryCode = CanonicalEncoding.Upper(line.Category),
                TaxRate = fraction,
                TaxRateCode = code,
                TaxAmount = tax,
                TotalAmount = net,
                CreatedDate = createdDate
            };

            items.Add(item);
            subTotalNet += net;
            taxTotal += tax;
            discountTotal += discountGross;
        }

        var payments = command.Payments.Select(p => new ConnectorPaymentSnapshot(CanonicalEncoding.Upper(p.Method), Parse(p.Amount))).ToList();
        // The transaction total is taken from the command as given, not summed from the lines,
        // while subtotal, tax and discount below are the rounded sums.
        var totalGross = Parse(command.TotalGross);
        // The largest payment sets PaymentMethod; OrderByDescending is stable, so on a tie the
        // earlier payment wins.
        var primary = payments.OrderByDescending(p => p.Amount).First();
        var source = command.Source;

        // TransactionNumber is "ERP", the local date as yyyyMMdd and the inbox id padded to eight
        // digits, so inbox 42 ends in 00000042; an empty customer name becomes "Person Fizik".
        var transaction = new Transaction
        {
            TransactionNumber = $"ERP{createdDate:yyyyMMdd}{inboxId:D8}",
            TransactionDate = createdDate,
            FiscalIssuedAtUtc = issuedAtUtc,
            CustomerName = CanonicalEncoding.Text(command.Customer?.Name) is { Length: > 0 } name ? name : "Person Fizik",
            CustomerTaxId = CanonicalEncoding.Text(command.Customer?.TaxId),
            SubTotal = FiscalMath.RoundCents(subTotalNet),
            TaxAmount = FiscalMath.RoundCents(taxTotal),
            TotalAmount = totalGross,
            DiscountAmount = FiscalMath.RoundCents(discountTotal),
            PaymentMethod = DisplayPaymentMethod(primary.Method),
            PaymentsJson = JsonSerializer.Serialize(payments, PaymentJsonOptions),
            Status = "Pending",
            Notes = $"Connector v1: {CanonicalEncoding.Text(source.System)}/{CanonicalEncoding.Text(source.InstanceId)}/{CanonicalEncoding.Text(source.DocumentId)}",
            UserId = 1,
            OperatorExternalId = CanonicalEncoding.Text(command.Operator?.Id),
            OperatorNameOverride = CanonicalEncoding.Text(command.Operator?.DisplayName),
            CreatedDate = createdDate,
            SubmissionState = "NotSent",
            IntegrationInboxId = inboxId,
            Items = items
        };

        return new ConnectorSaleSnapshot(transaction, items);
    }

    /// <summary>
    /// The code is normalised again, so this can be called directly; A and C are zero-rated and any
    /// code besides A, C, D or E throws ArgumentOutOfRangeException.
    /// </summary>
    public static decimal TaxFraction(string taxCode) => CanonicalEncoding.Upper(taxCode) switch
    {
        "A" or "C" => 0m,
        "D" => 0.08m,
        "E" => 0.18m,
        _ => throw new ArgumentOutOfRangeException(nameof(taxCode), taxCode, "Unknown VAT code.")
    };

    /// <summary>
    /// Uses invariant culture and allows only a leading sign and a decimal point, so "1,000.00" or
    /// "1e3" throw FormatException; surrounding whitespace is trimmed first.
    /// </summary>
    private static decimal Parse(string value)
        => decimal.Parse(value.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    private static string DisplayPaymentMethod(string method) => method switch
    {
        "CASH" => "Cash",
        "CARD" => "Card",
        "VOUCHER" => "Voucher",
        "CHEQUE" => "Cheque",
        "CRYPTO" => "Crypto",
        _ => "Other"
    };
}

public sealed class ConnectorSaleStore(IDatabaseService database) : IConnectorSaleStore
{
    public Task<Transaction?> GetByInboxIdAsync(int inboxId, CancellationToken ct = default)
    {
        // The token is checked once here; the database call does not receive it.
        ct.ThrowIfCancellationRequested();
        return database.GetTransactionByIntegrationInboxIdAsync(inboxId);
    }

    public async Task<Transaction> CreateAsync(
        int inboxId,
        SaleCommandV1 command,
        IReadOnlyDictionary<string, int> productIdsByLineId,
        DateTime issuedAtUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The snapshot is built outside the try, so validation and parse errors propagate without
        // the inbox lookup.
        var snapshot = ConnectorSaleSnapshotFactory.Build(inboxId, command, issuedAtUtc, productIdsByLineId);
        try
        {
            return await database.CreateTransactionWithItemsAsync(snapshot.Transaction, snapshot.Items)
                   ?? throw new InvalidOperationException("Atomic transaction create returned null.");
        }
        catch
        {
            // On any failure, including a null result, a row already stored for this inbox id is
            // returned instead, so a second create for the same inbox yields the existing
            // transaction; with no such row the original exception is rethrown.
            var existing = await database.GetTransactionByIntegrationInboxIdAsync(inboxId);
            if (existing is not null) return existing;
            throw;
        }
    }

    public async Task UpdateAsync(Transaction transaction, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!await database.UpdateTransactionAsync(transaction))
            throw new InvalidOperationException($"Transaction {transaction.Id} update failed.");
    }
}
