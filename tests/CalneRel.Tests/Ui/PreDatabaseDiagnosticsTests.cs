/*
 * Checks that the pre-database diagnostics service, given a profile folder holding only a database
 * file, builds a zip package describing that profile, and that ExportShareService then saves those
 * exact bytes and hands the saved file to a share request. Building and saving run together on the
 * host's main thread through the shared headless fixture. The assertions then read the package
 * from the in-memory bytes and compare it with the copy saved under the cache directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CalneRel.Core.Export;
using CalneRel.HeadlessHost;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace CalneRel.Tests.Ui;

/// <summary>
/// The database-unavailable screen's "create diagnostic" job: the pre-database package is built from
/// the profile's files and saved through ExportShareService, which off Windows keeps a verified copy
/// in the app cache and offers it to the share sheet.
/// </summary>
[Collection("Headless")]
public sealed class PreDatabaseDiagnosticsTests
{
    /// <summary>
    /// The collection fixture shared by every test in the "Headless" collection, so its Root folder
    /// and Window outlive this class.
    /// </summary>
    private readonly HeadlessAppFixture _app;

    /// <summary>
    /// xUnit passes the one fixture instance to each test class in the collection.
    /// </summary>
    public PreDatabaseDiagnosticsTests(HeadlessAppFixture app) => _app = app;

    [Fact]
    public async Task DiagnosticPackage_DescribesTheProfileAndIsSavedWhereItCanBeShared()
    {
        // A profile whose database is there but whose secure store is gone. Its own folder, since
        // other test collections point ProfilePaths elsewhere while they run.
        var profile = new TestProfile(Path.Combine(_app.Root, "pre-db-" + Guid.NewGuid().ToString("N")));
        // Only the Data folder is created, and no secure store file is written: that is the state
        // the classification assertions below expect.
        Directory.CreateDirectory(profile.DataDirectory);
        // These bytes are never parsed; the test only compares their length and SHA-256 with what
        // the package reports.
        var database = new byte[] { 0x53, 0x51, 0x4C, 0x69, 0x74, 0x65 };
        // The file name the assertions expect the service to find as the profile's database.
        File.WriteAllBytes(Path.Combine(profile.DataDirectory, "sefmanager.db"), database);
        IPreDatabaseDiagnosticsService diagnostics = new PreDatabaseDiagnosticsService(profile);

        // Both steps run inside one main-thread call, and the tuple carries the built report and
        // the save result out to the assertions.
        var (report, result) = await _app.OnMainThread(async () =>
        {
            var built = await diagnostics.BuildAsync();
            var saved = await ExportShareService.SaveAsync(
                built.Content, built.SuggestedFileName, ExportCategory.Support, "Diagnostic");
            return (built, saved);
        });

        // The package is read from the built bytes here; the saved file is compared with them byte
        // for byte further down.
        using (var zip = new ZipArchive(new MemoryStream(report.Content), ZipArchiveMode.Read))
        {
            // The entry order is asserted exactly, so adding, renaming or reordering package
            // entries breaks this check.
            Assert.Equal(new[] { "manifest.json", "pre-db-diagnostics.json", "README.txt" },
                zip.Entries.Select(e => e.FullName).ToArray());
            using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
            using var evidence = JsonDocument.Parse(zip.GetEntry("pre-db-diagnostics.json")!.Open());
            var m = manifest.RootElement;
            var e = evidence.RootElement;

            Assert.Equal("mimenia-pre-db-diagnostics-v1", m.GetProperty("schemaVersion").GetString());
            Assert.Equal("Contoso TELRADOR", m.GetProperty("appName").GetString());
            Assert.Equal("mimenia-pre-db-diagnostics-v1", e.GetProperty("schemaVersion").GetString());
            var generatedAt = m.GetProperty("generatedAtUtc").GetString()!;
            // Both JSON files must carry the same timestamp string, which ties them to one build.
            Assert.Equal(generatedAt, e.GetProperty("generatedAtUtc").GetString());
            // RoundtripKind keeps a trailing "Z" as UTC instead of shifting to local time. For
            // example, a timestamp ending in T09:05:07Z must give a name ending in "-090507.zip".
            Assert.Equal(
                $"contoso-telrador-pre-db-diagnostics-{DateTime.Parse(generatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind):yyyyMMdd-HHmmss}.zip",
                report.SuggestedFileName);

            var classification = e.GetProperty("classification");
            // This reason code is expected for a profile with a database present and no secure
            // store.
            Assert.Equal("existing-database-secure-store-missing", classification.GetProperty("reasonCode").GetString());
            Assert.StartsWith("Preserve the local profile.", classification.GetProperty("supportAction").GetString());
            var db = e.GetProperty("observedFiles").GetProperty("database");
            Assert.True(db.GetProperty("Exists").GetBoolean());
            // The size and hash are computed here from the same bytes, so they match only if the
            // service read the file written above.
            Assert.Equal(database.Length, db.GetProperty("SizeBytes").GetInt64());
            Assert.Equal(Convert.ToHexString(SHA256.HashData(database)), db.GetProperty("Sha256").GetString());
            Assert.False(e.GetProperty("observedFiles").GetProperty("secureStore").GetProperty("Exists").GetBoolean());
            Assert.Equal("missing", e.GetProperty("localKeyReadiness").GetProperty("State").GetString());
            Assert.True(e.GetProperty("storage").GetProperty("dataDirectoryExists").GetBoolean());
            // The package reports the database by size and hash only and must state that it holds
            // none of the database's bytes.
            Assert.False(e.GetProperty("privacy").GetProperty("containsDatabaseBytes").GetBoolean());
        }

        // Off Windows: the verified copy in the app cache, then the share sheet with that file.
        var expectedPath = Path.Combine(FileSystem.CacheDirectory, report.SuggestedFileName);
        // result.Error becomes the assertion message, so a failed save shows its reason.
        Assert.True(result.Saved, result.Error);
        Assert.True(result.ContentVerified);
        Assert.Equal(expectedPath, result.Location);
        Assert.Equal(report.Content, File.ReadAllBytes(expectedPath));
        Assert.True(result.Shared);
        // The recorded share request must be a file request with the title passed to SaveAsync and
        // the path of the cached copy.
        var share = Assert.IsType<ShareFileRequest>(HeadlessPlatform.Share.LastRequest);
        Assert.Equal("Diagnostic", share.Title);
        Assert.Equal(expectedPath, share.File!.FullPath);
    }

    /// <summary>
    /// All three paths derive from root, but only DataDirectory is created on disk by the test.
    /// </summary>
    private sealed class TestProfile(string root) : IDataProfilePaths
    {
        public string ProfileRoot => root;
        public string DataDirectory => Path.Combine(root, "Data");
        public string SettingsDirectory => Path.Combine(root, "Settings");
    }
}
