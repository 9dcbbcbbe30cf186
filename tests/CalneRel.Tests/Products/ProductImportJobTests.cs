/*
 * Drives the product import screen end to end against a fresh database for each test: a file is
 * handed to the headless file picker, the view model's pick, preview, apply and undo commands run
 * on the main thread, and each step is awaited by polling until the view model is no longer busy
 * or an alert has been recorded. The tests cover a CSV with a bad row, workbook sheets picked and
 * mapped through the page's own pickers, a sheet whose price header marks net prices, an
 * Excel-styled sheet with number and time formats, and two imports of one product undone in turn.
 * WriteWorkbook builds the minimal .xlsx packages the workbook tests read.
 */
using System.IO.Compression;
using System.Windows.Input;
using CalneRel.Resources.Strings;
using CalneRel.HeadlessHost;
using CalneRel.Services;
using CalneRel.Services.Catalog;
using CalneRel.Services.Connector;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Products;

/// <summary>
/// A CSV picked on the import screen is previewed and validated (the bad row shown with its
/// reason), and applying it writes the accepted rows to the catalogue. On the page, a workbook's
/// chosen sheet is previewed with the Preview button and a mapping made by hand reaches the preview;
/// a sheet chosen after another is mapped afresh, its price header's net hint included. Two imports
/// of one product are undone newest first, back to its own price.
/// </summary>
[Collection("Headless")]
public sealed class ProductImportJobTests : IDisposable
{
    /// <summary>
    /// The shared headless app from the "Headless" collection; every UI step is marshalled through
    /// its OnMainThread.
    /// </summary>
    private readonly HeadlessAppFixture _app;
    /// <summary>
    /// Each test gets its own profile, because xUnit builds a new instance of the class for every
    /// test; it supplies the Root folder and the database.
    /// </summary>
    private readonly TestProfile _profile = new();

    public ProductImportJobTests(HeadlessAppFixture app) => _app = app;

    /// <summary>
    /// Removes the profile's files once the test ends.
    /// </summary>
    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task PickedCsv_IsPreviewed_RejectsTheBadRow_AndCommitsTheRest()
    {
        // Each test opens and initialises its own database before any store or service uses it.
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var file = Path.Combine(_profile.Root, "produkte.csv");
        await File.WriteAllTextAsync(file,
            "Kodi;Emri;Cmimi;TVSH;Kategoria\n" +
            "KF01;Kafe;1,50;18;Pije\n" +
            "UJ01;Ujë;0,80;18;Pije\n" +
            "BR01;;2,00;18;Ushqim\n");
        var alerts = new RecordingAlerts();
        // The store gets a connection factory and a UTC clock delegate, not a fixed connection or
        // a fixed time.
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));

        HeadlessPlatform.FilePicker.NextFile = file;
        // OnMainThread takes a task-returning delegate, so the synchronous Execute is wrapped with
        // a dummy Task.FromResult(0).
        await _app.OnMainThread(() => { vm.PickFileCommand.Execute(null); return Task.FromResult(0); });
        // Eventually polls until the delegate returns a non-null string, so "" means ready and
        // null means keep waiting. Both HasPreview and !IsBusy are required so that the asserts
        // read a finished preview.
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.HasPreview && !vm.IsBusy ? "" : null)), "No preview.");

        // Three data rows, with BR01 rejected for its blank name, leave 2 new and 1 rejected.
        Assert.Equal(string.Format(AppResources.ImpChipNew, 2), vm.NewChipText);
        Assert.Equal(string.Format(AppResources.ImpChipReject, 1), vm.RejectChipText);
        // Because the rejected filter is active, PageRows holds only the single rejected row.
        Assert.True(vm.ShowingRejected);
        var rejected = Assert.Single(vm.PageRows);
        Assert.Equal("BR01", rejected.Code);
        Assert.Equal(AppResources.Get("ImpBlankName"), rejected.Reason);

        // Apply reports through the alerts, so the test waits for a recorded success rather than
        // for the command.
        await _app.OnMainThread(() => { vm.ApplyCommand.Execute(null); return Task.FromResult(0); });
        await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count > 0 ? "" : null), "The import was never applied.");
        Assert.Equal(string.Format(AppResources.ImpAppliedFormat, 2, 0), alerts.Successes.Single());
        var kafe = await db.GetProductByCodeAsync("KF01");
        // "1,50" with a comma decimal is read as 1.50 and stored as the VAT-inclusive price. The
        // rounding to two places absorbs any extra digits the stored gross may carry.
        Assert.Equal(1.50m, decimal.Round(kafe!.PriceWithVat, 2));
        Assert.Null(await db.GetProductByCodeAsync("BR01"));
        Assert.Empty(alerts.Errors);
    }

    [Fact]
    public async Task ChosenSheetWithUnknownHeaders_MappedByHandOnThePage_IsPreviewedAndApplied()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var file = Path.Combine(_profile.Root, "artikujt.xlsx");
        // The chosen sheet is not the first: its own header is the one mapped.
        WriteWorkbook(file,
            ("Shënime", [["Data", "Arka", "Shënim"]]),
            ("Artikujt", [["Shifra", "Malli", "Vlera", "Grupi", "Seksioni"], ["KF01", "Kafe", "1.5", "E", "Pije"], ["UJ01", "Ujë", "0.8", "E", "Pije"], ["LN01", "Lëng", "1.2", "E", "Pije"]]));
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));
        // The page is pushed inside a Shell set on the window, so that it is attached to a live
        // visual tree and its pickers and buttons exist to be found.
        var page = await _app.OnMainThread(async () =>
        {
            var shell = new Shell { Items = { new ShellContent { Content = new ContentPage() } } };
            _app.Window.Page = shell;
            var p = new ProductImportPage(vm);
            await shell.Navigation.PushAsync(p);
            return p;
        });
        // Runs an action on the main thread and waits only for the dispatch, not for any work the
        // action starts.
        Task Ui(Action act) => _app.OnMainThread(() => { act(); return Task.FromResult(0); });
        // Waits until the view model is idle and returns SummaryText, which lets a caller both
        // wait for a refresh and read its result.
        Task<string> Previewed() => Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(!vm.IsBusy ? vm.SummaryText : null)), "No preview.");
        // The pickers are collected once and told apart later by their ItemsSource: SheetNames for
        // the sheet picker and ColumnOptions for the mapping pickers.
        var pickers = page.GetVisualTreeDescendants().OfType<Picker>().ToList();
        var preview = page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Command == vm.PreviewCommand);

        HeadlessPlatform.FilePicker.NextFile = file;
        await Ui(() => vm.PickFileCommand.Execute(null));
        // The preview button must be enabled as well as the sheet picker shown before a sheet is
        // chosen.
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.ShowSheetPicker && preview.IsEnabled ? "" : null)), "The workbook was never read.");
        // A workbook is read but not previewed until a sheet is chosen.
        Assert.False(vm.HasPreview);

        // The user picks the sheet and asks for its preview; its headers map nothing.
        await Ui(() => pickers.Single(p => p.ItemsSource == vm.SheetNames).SelectedItem = "Artikujt");
        // The button's click is sent, so the Button's bound command path is what gets exercised.
        await Ui(preview.SendClicked);
        // The arguments 4 and 0 are what the summary must show for this sheet while no column is
        // mapped.
        Assert.Equal(string.Format(AppResources.ImpPreviewEmpty, 4, 0), await Previewed());

        // Code, name, price, tax letter and category mapped by hand, one picker at a time (0 = unmapped, n = column n).
        var columns = pickers.Where(p => p.ItemsSource == vm.ColumnOptions).ToList();
        // Each pair is (position among the mapping pickers, index in ColumnOptions). Index 0 is
        // unmapped, so column n is the n-th sheet column: 1 is Shifra through 5 is Seksioni.
        // Pickers 3 and 5 stay unmapped.
        foreach (var (field, column) in new[] { (0, 1), (1, 2), (2, 3), (4, 4), (6, 5) })
        {
            await Ui(() => columns[field].SelectedIndex = column);
            // Each selection refreshes the preview, and waiting here keeps the next change from
            // overlapping that refresh.
            await Previewed();
        }
        // A final explicit preview over the full mapping; with all three rows accepted the new
        // chip reads 3.
        await Ui(preview.SendClicked);
        await Previewed();
        Assert.Equal(string.Format(AppResources.ImpChipNew, 3), vm.NewChipText);

        await Ui(() => vm.ApplyCommand.Execute(null));
        await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count > 0 ? "" : null), "The import was never applied.");
        Assert.Equal(string.Format(AppResources.ImpAppliedFormat, 3, 0), alerts.Successes.Single());
        // LN01's name coming through proves that the hand-made mapping, not a guessed one, reached
        // the committed rows.
        Assert.Equal("Lëng", (await db.GetProductByCodeAsync("LN01"))!.Name);
    }

    [Fact]
    public async Task NetPricedSheet_ChosenAfterTheNotesSheet_IsMappedAfresh_AndStoresItsPricesAsNet()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var file = Path.Combine(_profile.Root, "cmimet.xlsx");
        WriteWorkbook(file,
            ("Shënime", [["Data", "Arka", "Shënim"], ["01.02", "1", "Inventar"]]),
            ("Artikujt", [["Kodi", "Emri", "Çmimi neto", "TVSH", "Kategoria"], ["KF01", "Kafe", "2.10", "18", "Pije"]]));
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));
        // Every step waits for the view model to go idle, so a sheet change is never overlapped by
        // the preview before it.
        async Task Ui(Action act)
        {
            await _app.OnMainThread(() => { act(); return Task.FromResult(0); });
            await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(!vm.IsBusy ? "" : null)), "Still busy.");
        }

        HeadlessPlatform.FilePicker.NextFile = file;
        await Ui(() => vm.PickFileCommand.Execute(null));
        // The sheet picker appearing marks the workbook as read; the sheet-by-sheet steps below
        // depend on that.
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.ShowSheetPicker && !vm.IsBusy ? "" : null)), "The workbook was never read.");
        // The notes sheet is previewed first, so its header has been mapped before Artikujt is
        // chosen.
        await Ui(() => vm.SelectedSheet = "Shënime");
        await Ui(() => vm.PreviewCommand.Execute(null));
        // Artikujt must be mapped from its own header, whose price column is "Çmimi neto", rather
        // than keep the notes sheet's mapping.
        await Ui(() => vm.SelectedSheet = "Artikujt");
        await Ui(() => vm.PreviewCommand.Execute(null));

        await Ui(() => vm.ApplyCommand.Execute(null));
        await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count > 0 ? "" : null), "The import was never applied.");
        // Price is compared directly with 2.10 rather than PriceWithVat, since a net header means
        // the file's figure is stored as the net price.
        Assert.Equal(2.10m, (await db.GetProductByCodeAsync("KF01"))!.Price);
    }

    [Fact]
    public async Task ExcelSavedSheet_WithCellStylesAndARedNegativePriceFormat_KeepsThePriceANumber()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var file = Path.Combine(_profile.Root, "excel.xlsx");
        // An empty sheet yields the workbook and relationship parts, whose sheet1.xml and styles
        // are then replaced.
        WriteWorkbook(file, ("Artikujt", []));
        // As Excel saves it: a cell style list before the cell formats (a date one among them), and the
        // price cell in the accounting format that shows negatives in red.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Update))
        {
            // An entry of the same name is deleted before it is created, since an archive opened
            // for Update can otherwise hold two entries with one name.
            void Put(string name, string xml) { zip.GetEntry(name)?.Delete(); using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            // The cellXfs are indexed from 0: style 1 uses built-in format 14 (a date), style 2
            // uses custom format 164 (accounting with red negatives), and style 3 uses built-in
            // format 20 (h:mm).
            Put("xl/styles.xml", $"<styleSheet xmlns=\"{main}\"><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.00;[Red]\\-#,##0.00\"/></numFmts>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\"/></cellStyleXfs><cellXfs count=\"4\"><xf numFmtId=\"0\" xfId=\"0\"/><xf numFmtId=\"14\" xfId=\"0\"/><xf numFmtId=\"164\" xfId=\"0\"/><xf numFmtId=\"20\" xfId=\"0\"/></cellXfs></styleSheet>");
            // C2 carries s="2", so the price 2.1 sits under the red-negative format. B3 carries
            // s="3", so its serial time 0.3541666… (8.5 of 24 hours) must come back as the text
            // 08:30:00.
            Put("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData><row r=\"1\">"
                + string.Concat(new[] { "Kodi", "Emri", "Çmimi", "TVSH", "Kategoria" }.Select((v, c) => $"<c r=\"{(char)('A' + c)}1\" t=\"inlineStr\"><is><t>{v}</t></is></c>"))
                + "</row><row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>KF01</t></is></c><c r=\"B2\" t=\"inlineStr\"><is><t>Kafe</t></is></c>"
                + "<c r=\"C2\" s=\"2\"><v>2.1</v></c><c r=\"D2\"><v>18</v></c><c r=\"E2\" t=\"inlineStr\"><is><t>Pije</t></is></c></row>"
                // A name typed as 8:30, which Excel keeps as a time of day.
                + "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>KF02</t></is></c><c r=\"B3\" s=\"3\"><v>0.3541666666666667</v></c>"
                + "<c r=\"C3\"><v>1</v></c><c r=\"D3\"><v>18</v></c><c r=\"E3\" t=\"inlineStr\"><is><t>Pije</t></is></c></row></sheetData></worksheet>");
        }
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));

        HeadlessPlatform.FilePicker.NextFile = file;
        await _app.OnMainThread(() => { vm.PickFileCommand.Execute(null); return Task.FromResult(0); });
        await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.HasPreview && !vm.IsBusy ? "" : null)), "No preview.");
        await _app.OnMainThread(() => { vm.ApplyCommand.Execute(null); return Task.FromResult(0); });
        await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count > 0 ? "" : null), "The import was never applied.");

        // The price header here has no net hint, so 2.1 is read as the VAT-inclusive price.
        Assert.Equal(2.10m, decimal.Round((await db.GetProductByCodeAsync("KF01"))!.PriceWithVat, 2));
        Assert.Equal("08:30:00", (await db.GetProductByCodeAsync("KF02"))!.Name);
    }

    [Fact]
    public async Task TwoImportsOfOneProduct_AreUndoneNewestFirst_BackToItsOwnPrice()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // The product exists before any import with Price 1; both undos must lead back to that
        // value.
        await db.CreateProductAsync(new CalneRel.Models.Database.Product { ProductCode = "KF01", Name = "Kafe", Price = 1m, TaxRate = 0.18m, TaxRateCode = "E", Category = "Pije", CreatedDate = DateTime.Now });
        var alerts = new RecordingAlerts();
        var import = new ProductImportService(new ProductImportStore(db.GetConnection, () => DateTime.UtcNow), new PreferencesService(), new ConnectorReferenceDataProvider(db));
        var vm = new ProductImportViewModel(import, alerts, SignedInUser.As("Admin"));
        // Each apply and each undo adds exactly one success or error, so a step ends when the
        // total count reaches its running number.
        async Task RunAsync(ICommand command, int messages)
        {
            await _app.OnMainThread(() => { command.Execute(null); return Task.FromResult(0); });
            await Eventually.WaitAsync(() => Task.FromResult(alerts.Successes.Count + alerts.Errors.Count >= messages ? "" : null), "The step never ended.");
            Assert.Empty(alerts.Errors);
        }

        // The step number also names the file and gives the message count the apply must reach, 1
        // and then 2.
        foreach (var (price, step) in new[] { ("1,50", 1), ("2,00", 2) })
        {
            var file = Path.Combine(_profile.Root, $"cmimet-{step}.csv");
            await File.WriteAllTextAsync(file, "Kodi;Emri;Cmimi;TVSH;Kategoria\n" + $"KF01;Kafe;{price};18;Pije\n");
            HeadlessPlatform.FilePicker.NextFile = file;
            await _app.OnMainThread(() => { vm.PickFileCommand.Execute(null); return Task.FromResult(0); });
            await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(vm.HasPreview && !vm.IsBusy ? "" : null)), "No preview.");
            await RunAsync(vm.ApplyCommand, step);
        }
        // Messages 3 and 4 are the two undos. The first undo must reverse the newer import, and
        // the second the older one.
        await RunAsync(vm.UndoCommand, 3);
        await RunAsync(vm.UndoCommand, 4);

        Assert.Equal(AppResources.ImpUndoDone, alerts.Successes.Last());
        // Ending on 1.00 rather than 1.50 requires the second undo to restore the price that the
        // first import replaced.
        Assert.Equal(1.00m, (await db.GetProductByCodeAsync("KF01"))!.Price);
    }

    /// <summary>An .xlsx package with inline-string cells, one worksheet per (name, rows).</summary>
    private static void WriteWorkbook(string path, params (string Name, string[][] Rows)[] sheets)
    {
        // Sheets are named in workbook.xml with sheetId and rId both equal to their 1-based
        // position.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Create mode expects a path where no file exists yet.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each part is written once, so there is no delete here, unlike the Update-mode Put above.
        void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        Put("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
            + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
        // The relationships map rId n to worksheets/sheet n.xml, the same numbering that the loop
        // below writes.
        Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(sheets.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
        // Rows are numbered from 1, and column letters come from 'A' + c, so each sheet can hold
        // at most 26 columns, up to Z.
        for (var i = 0; i < sheets.Length; i++)
            Put($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>"
                + string.Concat(sheets[i].Rows.Select((row, r) => $"<row r=\"{r + 1}\">"
                    + string.Concat(row.Select((v, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{v}</t></is></c>")) + "</row>"))
                + "</sheetData></worksheet>");
    }
}
