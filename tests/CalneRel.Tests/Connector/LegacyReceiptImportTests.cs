using System.Reflection;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Fiscal;
using CalneRel.Tests.Print;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Connector;

/// <summary>
/// The legacy receipt folder watched by FileWatcherService: a receipt is issued and its coupon
/// sealed; one it cannot read is moved to "Error Prints" with its error note, and the bell tells
/// the cashier which file and why.
/// </summary>
[Collection("Headless")]
public sealed class LegacyReceiptImportTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private FileWatcherService? _watcher;
    private AtkServer? _atk;

    public LegacyReceiptImportTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _watcher?.StopWatchingAsync().GetAwaiter().GetResult();
        _atk?.Dispose();
        _profile.Dispose();
    }

    [Fact]
    public async Task Receipt_IsIssuedAndSealedWithItsGrossPrices_SoItsCouponRendersBehindTheGate()
    {
        _atk = AtkServer.Start();
        var till = await ConnectorTill.BuildAsync(_profile, _atk);
        var folder = Path.Combine(_profile.Root, "receipts");
        Directory.CreateDirectory(folder);
        // The test receipt the monitoring settings page writes.
        File.WriteAllText(Path.Combine(folder, "receipt.json"), """
            { "items": [ { "name": "Test Coffee", "price": 250, "unit": "cope", "quantity": 1, "total": 250, "taxRate": "E", "type": "TT" } ],
              "payments": [ { "type": 1, "amount": 250, "typeName": "Cash" } ],
              "total": 250, "totalTax": 38, "totalNoTax": 212, "totalDiscount": 0 }
            """);
        // The watcher gets every service a good receipt reaches: product creation, the receipt
        // transaction, fiscalization, printing and snapshots.
        _watcher = new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), new ProductAutoCreateService(till.Db, till.Prefs),
            new ReceiptTransactionService(till.Db, till.Prefs, till.Fiscal), DispatchProxy.Create<IThermalPrinterService, SalesCheckoutTests.NoPrinter>(),
            till.Db, till.Fiscal, till.FileDrop, till.Snapshots);

        // The receipt was written before start, so the first row is read immediately after
        // StartWatchingAsync returns.
        Assert.True(await _watcher.StartWatchingAsync(folder));

        var sale = await till.Db.GetConnection().Table<Transaction>().FirstAsync();
        Assert.Equal("Confirmed", sale.SubmissionState);
        // The program's own loader matches the row to its sealed snapshot and stops only at the emblem gate.
        var load = await new CouponDocumentLoader(new CouponAssetStore(ProfilePaths.DataDirectory)).LoadAsync(sale, false);
        // The loader reports a single problem, the fiscal emblem field, so everything else in the
        // sealed snapshot matches the row.
        Assert.Equal("FiscalEmblem", Assert.Single(load.Problems).Field);
        // The fixtures render the document and PDF past that gate.
        var document = CouponFixtures.DocumentBehindGate(sale);
        Assert.Equal("Test Coffee", Assert.Single(document.Items).Name);
        Assert.NotEmpty(CouponFixtures.PdfBehindGate(sale));
    }

    /// <summary>
    /// The same receipt the first test writes, shared by the drop tests.
    /// </summary>
    private const string Receipt = """
        { "items": [ { "name": "Test Coffee", "price": 250, "unit": "cope", "quantity": 1, "total": 250, "taxRate": "E", "type": "TT" } ],
          "payments": [ { "type": 1, "amount": 250, "typeName": "Cash" } ],
          "total": 250, "totalTax": 38, "totalNoTax": 212, "totalDiscount": 0 }
        """;

    /// <summary>
    /// The argument is appended to the folder path; an empty string watches the folder as it is.
    /// </summary>
    private async Task<string> WatchAsync(string folderArgument)
    {
        _atk = AtkServer.Start();
        var till = await ConnectorTill.BuildAsync(_profile, _atk);
        var folder = Path.Combine(_profile.Root, "receipts");
        Directory.CreateDirectory(folder);
        _watcher = new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), new ProductAutoCreateService(till.Db, till.Prefs),
            new ReceiptTransactionService(till.Db, till.Prefs, till.Fiscal), DispatchProxy.Create<IThermalPrinterService, SalesCheckoutTests.NoPrinter>(),
            till.Db, till.Fiscal, till.FileDrop, till.Snapshots);
        Assert.True(await _watcher.StartWatchingAsync(folderArgument == "" ? folder : folder + folderArgument));
        return folder;
    }

    /// <summary>The ERP's drop: a receipt written elsewhere and moved into the watched folder.</summary>
    private void Drop(string folder, string name)
    {
        // Written outside the watched folder and moved in, so the watcher only sees the file
        // complete.
        var temp = Path.Combine(_profile.Root, name);
        File.WriteAllText(temp, Receipt);
        File.Move(temp, Path.Combine(folder, name));
    }

    /// <summary>
    /// Polls every 100 ms, up to 300 times, until every named file is in "Successful Prints".
    /// </summary>
    private static async Task WaitArchivedAsync(string folder, params string[] names)
    {
        var paths = names.Select(n => Path.Combine(folder, "Successful Prints", n)).ToList();
        for (var i = 0; i < 300 && !paths.All(File.Exists); i++)
            await Task.Delay(100);
        Assert.All(paths, p => Assert.True(File.Exists(p), p + " was not archived."));
    }

    [Fact]
    public async Task ReceiptDroppedAfterStart_InAFolderGivenWithATrailingSeparator_IsIssuedAndArchived()
    {
        // Watching "receipts" with a trailing directory separator must still catch drops.
        var folder = await WatchAsync(Path.DirectorySeparatorChar.ToString());

        Drop(folder, "receipt.json");

        await WaitArchivedAsync(folder, "receipt.json");
    }

    [Fact]
    public async Task ReceiptsDroppedTogether_AreEachIssuedAndArchived()
    {
        var folder = await WatchAsync("");
        // Four names, receipt1.json to receipt4.json, dropped one right after another.
        var names = Enumerable.Range(1, 4).Select(i => $"receipt{i}.json").ToArray();

        foreach (var name in names)
            Drop(folder, name);

        await WaitArchivedAsync(folder, names);
    }

    [Fact]
    public async Task UnreadableReceipt_GoesToErrorPrints_AndTheBellNamesTheFileAndReason()
    {
        var till = await ConnectorTill.BuildAsync(_profile);
        var folder = Path.Combine(_profile.Root, "receipts");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "bad_receipt.json"), "{ this is not json");
        // The notification centre writes into the till's database with the current UTC time.
        var bell = new NotificationCenter(() => till.Db.GetConnection(), () => DateTime.UtcNow);
        // Product creation, the receipt transaction, fiscalization and printing are not reached for
        // a receipt that does not parse.
        _watcher = new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), null!, null!, null!,
            till.Db, null!, till.FileDrop, null, bell);

        // The bad file is already present, so its handling is done once start returns.
        Assert.True(await _watcher.StartWatchingAsync(folder));

        var errorFolder = Path.Combine(folder, "Error Prints");
        Assert.True(File.Exists(Path.Combine(errorFolder, "bad_receipt.json")));
        // The note takes the receipt's base name with a .txt extension.
        var note = await File.ReadAllTextAsync(Path.Combine(errorFolder, "bad_receipt.txt"));
        Assert.Contains("bad_receipt.json", note);
        var row = await till.Db.GetConnection().Table<AppNotification>().FirstAsync();
        Assert.Equal(nameof(NotificationType.ErpFileRejected), row.Type);
        var text = NotificationTextRenderer.Render(row);
        Assert.Contains("bad_receipt.json", text.Body);
        // The reason is the text after "Error: " in the note, e.g. "… Error: X" gives "X"; the
        // notification body must carry the same text.
        var reason = note.Split("Error: ")[1].Trim();
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.Contains(reason, text.Body);
    }
}
