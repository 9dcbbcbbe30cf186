/*
 * Turns an uploaded product file into a validated import preview, and passes applying, undoing and
 * exporting on to a store. PreviewAsync reads an .xls/.xlsx file as a workbook sheet and any other
 * file as CSV. It builds a detection from the table, then lets the caller's header, decimal and
 * delimiter choices override it. It then validates every row against the loaded catalog and a
 * reference snapshot, and tallies the outcomes. Import profiles live together in one serialized
 * preference value.
 */
using CalneRel.Core.Catalog;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Catalog;

/// <summary>
/// Result of one preview. UnchangedCount comes from the validator's out value, while the other
/// counts are tallied from Rows.
/// </summary>
public sealed class ProductImportPreview
{
    public required SpreadsheetTable Table { get; init; }
    public required ProductImportDetection Detection { get; init; }
    public required ProductImportMapping Mapping { get; init; }
    public required IReadOnlyList<ProductImportValidatedRow> Rows { get; init; }
    public int InsertCount { get; init; }
    public int UnchangedCount { get; init; }
    /// <summary>
    /// Counts every row whose action is neither Reject nor Insert.
    /// </summary>
    public int UpdateCount { get; init; }
    public int RejectCount { get; init; }
    /// <summary>
    /// Tallied separately from the action, so a warning row also counts toward insert, update or
    /// reject.
    /// </summary>
    public int WarningCount { get; init; }
}

public sealed class ProductImportService
{
    private readonly ProductImportStore _store;
    private readonly IPreferencesService _preferences;
    private readonly IConnectorReferenceDataProvider _references;

    public ProductImportService(ProductImportStore store, IPreferencesService preferences, IConnectorReferenceDataProvider references) { _store = store; _preferences = preferences; _references = references; }

    public Task<IReadOnlyList<string>> ListSheetsAsync(Stream bytes, string fileName)
    {
        // The extension is trimmed and lower-cased, so ".XLSX" matches. A null name gives an empty
        // extension and so an empty sheet list.
        var ext = Path.GetExtension(fileName ?? "").Trim().ToLowerInvariant();
        if (ext is ".xls" or ".xlsx") return Task.FromResult(XlsxWorkbookReader.ListSheets(bytes, fileName));
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public ProductImportDetection Detect(Stream bytes, string fileName, string? sheetName = null) => ProductImportReader.Detect(bytes, fileName, sheetName);

    public async Task<ProductImportPreview> PreviewAsync(Stream bytes, string fileName, string? sheetName, ProductImportMapping mapping, bool pricesAreGross, bool hasHeader, char decimalSeparator, char? csvDelimiter = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ext = Path.GetExtension(fileName ?? "").Trim().ToLowerInvariant();
        SpreadsheetTable table;
        ProductImportDetection detection;
        // Any other extension, including none, falls through to the CSV reader.
        if (ext is ".xls" or ".xlsx")
        {
            table = XlsxWorkbookReader.Read(bytes, sheetName, fileName);
            detection = ProductImportDetect.FromSpreadsheet(table);
        }
        else
        {
            table = ProductImportReader.ReadCsv(bytes, fileName, csvDelimiter);
            var firstLine = FirstCsvLine(table);
            // The sample is the first row re-joined with commas, with the encoding fixed at
            // "utf-8", so any delimiter detected from it is only a guess.
            detection = ProductImportDetect.FromCsvSample(table.Rows.Count == 0 ? "" : string.Join("\n", firstLine), "utf-8");
            // An explicit delimiter replaces whatever detection inferred.
            if (csvDelimiter is char d) detection = detection with { Delimiter = d };
        }
        // The header becomes the first row's cells only when hasHeader is set and the table has
        // rows. Otherwise the detected header is kept.
        detection = detection with { HasHeader = hasHeader, DecimalSeparator = decimalSeparator, Header = hasHeader && table.Rows.Count > 0 ? table.Rows[0].Cells : detection.Header };

        // The full catalog is loaded here, not just the active one, and indexed so that the
        // validator can match rows to existing products.
        var catalog = ProductImportValidate.Index(await _store.LoadCatalogAsync().ConfigureAwait(false));

        var snapshot = await _references.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Validation runs on the table as read, not on the detection, so the overrides above
        // affect only the returned Detection.
        var rows = ProductImportValidate.Run(table.Rows, mapping, catalog, pricesAreGross, decimalSeparator, hasHeader, snapshot, out var unchanged);
        var insert = 0; var update = 0; var reject = 0; var warn = 0;
        // For example, Insert, Update and Warning-status Reject rows give insert 1, update 1,
        // reject 1, warn 1.
        foreach (var r in rows)
        {
            if (r.Action == ProductImportAction.Reject) reject++;
            else if (r.Action == ProductImportAction.Insert) insert++;
            else update++;
            if (r.Status == ProductImportRowStatus.Warning) warn++;
        }
        return new ProductImportPreview { Table = table, Detection = detection, Mapping = mapping, Rows = rows, InsertCount = insert, UnchangedCount = unchanged, UpdateCount = update, RejectCount = reject, WarningCount = warn };
    }

    /// <summary>
    /// Expects the Rows from a preview; the store does the writing, batching and recording of the
    /// operator.
    /// </summary>
    public Task<ProductImportApplyResult> ApplyAsync(IReadOnlyList<ProductImportValidatedRow> rows, string fileName, int operatorUserId, CancellationToken cancellationToken = default) => _store.ApplyAsync(rows, fileName, operatorUserId, cancellationToken);

    public Task<ProductImportUndoResult> UndoLatestAsync(CancellationToken cancellationToken = default) => _store.UndoLatestAsync(cancellationToken);

    public Task<ProductImportBatch?> GetLatestUndoableAsync() => _store.GetLatestUndoableAsync();

    /// <summary>Ενεργός κατάλογος ως κείμενο CSV.</summary>
    public async Task<string> ExportCatalogCsvAsync()
    {
        // Uses the active catalog only, unlike the full catalog that the preview matches against.
        var items = await _store.LoadActiveCatalogAsync().ConfigureAwait(false);
        return ProductImportExport.WriteCatalog(items);
    }

    /// <summary>
    /// Static, because it writes only the given rows and needs no store.
    /// </summary>
    public static string ExportRejectedCsv(IEnumerable<ProductImportValidatedRow> rejected) => ProductImportExport.WriteRejected(rejected);

    public async Task<IReadOnlyList<ProductImportProfile>> LoadProfilesAsync()
    {
        // A missing preference falls back to an empty string, which is what Parse receives.
        var raw = await _preferences.GetAsync("product_import_profiles", "").ConfigureAwait(false);
        return ProductImportProfileStore.Parse(raw);
    }

    public async Task SaveProfileAsync(ProductImportProfile profile)
    {
        var current = await LoadProfilesAsync().ConfigureAwait(false);
        // Upsert merges the profile into the loaded list, and the whole list is then rewritten
        // under the same key that LoadProfilesAsync reads.
        var next = ProductImportProfileStore.Upsert(current, profile);
        await _preferences.SetAsync("product_import_profiles", ProductImportProfileStore.Serialize(next)).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty table gives an empty string.
    /// </summary>
    private static string FirstCsvLine(SpreadsheetTable table) => table.Rows.Count == 0 ? "" : string.Join(",", table.Rows[0].Cells);
}

public sealed record ProductImportApplyResult(bool Ok, string BatchId, int Inserted, int Updated, string? ErrorKey)
{
    /// <summary>
    /// A failure carries only an error key, with an empty batch id and zero counts.
    /// </summary>
    public static ProductImportApplyResult Fail(string errorKey) => new(false, "", 0, 0, errorKey);
    public static ProductImportApplyResult Done(string batchId, int inserted, int updated) => new(true, batchId, inserted, updated, null);
}

public sealed record ProductImportUndoResult(bool Ok, int Restored, int Deactivated, string? ErrorKey)
{
    /// <summary>
    /// A failure reports zero restored and zero deactivated rows along with the error key.
    /// </summary>
    public static ProductImportUndoResult Fail(string errorKey) => new(false, 0, 0, errorKey);
    public static ProductImportUndoResult Done(int restored, int deactivated) => new(true, restored, deactivated, null);
}
