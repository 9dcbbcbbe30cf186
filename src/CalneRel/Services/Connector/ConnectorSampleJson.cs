/*
 * Builds a fixed example SALE command and serializes it as indented camelCase JSON. It also builds
 * PowerShell text that shows a producer how to drop a command into a folder's inbox. Both are
 * stateless static functions that share only the serializer options. The diagnostics report embeds
 * the output of both.
 */
using System.IO;
using System.Text.Json;
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

/// <summary>
/// Canonical sample command + the producer protocol. The Connector page shows both
/// with a Copy button, and the diagnostics report embeds them — so a supplier receives
/// copy-paste ready material instead of having to reverse-engineer the format.
/// </summary>
public static class ConnectorSampleJson
{
    /// <summary>
    /// The options instance is shared by every call. CamelCase turns MessageId into "messageId",
    /// and WhenWritingNull leaves out any property of the sample that is not set.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static SaleCommandV1 Sample() => new()
    {
        SchemaVersion = "1.0",
        MessageId = "11111111-1111-1111-1111-111111111111",
        Operation = "SALE",
        Currency = "EUR",
        CreatedAt = "2026-06-15T10:00:00Z",
        Source = new CommandSource
        {
            System = "PLANET-ACCOUNTING",
            InstanceId = "POS-DESKTOP-1",
            DocumentId = "INV-2026-000123"
        },
        Operator = new CommandOperator { Id = "EMP-42", DisplayName = "Demo Operator" },
        Lines = new[]
        {
            new SaleLineV1
            {
                // The amounts are consistent: 0.60 × 2 = 1.20, minus the 0.20 discount, gives
                // 1.00. That equals LineTotalGross, TotalGross and the single CASH payment.
                LineId = "1",
                ExternalId = "SKU-14982",
                Code = "BUKE-500",
                Name = "Bukë e prerë 500g",
                UnitPriceGross = "0.60",
                Quantity = "2",
                DiscountGross = "0.20",
                LineTotalGross = "1.00",
                TaxCode = "E",
                Unit = "EA",
                Category = "TT"
            }
        },
        Payments = new[]
        {
            new SalePaymentV1 { Method = "CASH", Amount = "1.00" }
        },
        TotalGross = "1.00",
        CatalogPolicy = "CREATE_IF_MISSING",
        ResultMode = "NONE"
    };

    /// <summary>
    /// Each call builds a fresh Sample(), so the text is always the same fixed command.
    /// </summary>
    public static string SampleText() => JsonSerializer.Serialize(Sample(), Pretty);

    /// <summary>The producer protocol as copy-paste ready text for a concrete folder.</summary>
    public static string ProducerExample(string? folder)
    {
        // A null or blank folder falls back to C:\Temp so the script still has a concrete path.
        // Any other value is inserted as given.
        var f = string.IsNullOrWhiteSpace(folder) ? "C:\\Temp" : folder;
        // The script writes to a .tmp file and then renames it to .ready.json, so a reader
        // watching for .ready.json never picks up a half-written file.
        return
            "# Producer protocol — write atomically, then rename to .ready.json (PowerShell):\r\n" +
            "$inbox = '" + f + "\\inbox'\r\n" +
            "$id    = [guid]::NewGuid().ToString()\r\n" +
            "$tmp   = Join-Path $inbox ($id + '.tmp')\r\n" +
            "$json | Set-Content -Path $tmp -Encoding utf8\r\n" +
            "Rename-Item -Path $tmp -NewName ($id + '.ready.json')\r\n" +
            "# The filename MUST be exactly <messageId>.ready.json and the filename messageId MUST equal the payload messageId.\r\n" +
            "# Optional resultMode (external-result delivery): NONE, ACK_ONLY, QUERYABLE, RESULT_FILE — omit it (or use\r\n" +
            "# NONE) for a simple drop. 'CONFIRMED' is the fiscal STATUS, not a resultMode (it is rejected).";
    }
}
