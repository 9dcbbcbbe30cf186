/*
 * Two checks on the support bundle. The first onboards a fresh profile against a local ATK server
 * and records one failed sync event. It then has the bundle service build the zip and reads the
 * zip back: the entry list and order, the manifest's business and POS ids, its redaction flags,
 * the logged event and the certificate and connector summaries. Last, it scans every entry's text
 * for the API token, the data directory and the stored key material. The second check runs the
 * diagnostic evaluator alone on hand-filled inputs.
 */
using System.IO.Compression;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Support;
using CalneRel.Core.Updates;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Ops;

/// <summary>
/// The support bundle as "Export support bundle" builds it: SupportBundleService over the services
/// MauiProgram gives it, on a till onboarded with the ATK stand-in. The zip carries its manifest and
/// the support event log, and none of the secrets the service promises to leave out.
/// </summary>
[Collection("Headless")]
public sealed class SupportBundleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own profile, and Dispose
    /// removes it.
    /// </summary>
    private readonly TestProfile _profile = new();
    /// <summary>
    /// The server starts in the field initializer, so its BaseUrl can be read at the start of the
    /// test.
    /// </summary>
    private readonly AtkServer _atk = AtkServer.Start();

    /// <summary>
    /// Taking the fixture makes xUnit supply the shared Headless collection fixture; the
    /// constructor keeps no reference to it.
    /// </summary>
    public SupportBundleTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _atk.Dispose();
        _profile.Dispose();
    }

    [Fact]
    public async Task Bundle_CarriesManifestAndEventsAndNoSecrets()
    {
        var db = _profile.Database();
        // The schema is created before any service here reads or writes through db.
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        // A fixed token, stored under the preference key that the redacted prefs must omit, so the
        // final scan can look for its exact text.
        const string token = "connector-token-7f3a9c1e55d04b2a";
        await prefs.SetAsync("pos.api_token", token);
        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, _profile.Keys);
        // Onboarding has to succeed for the certificate summary to report a certificate.
        Assert.True((await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42
        })).Success);
        var releaseKeys = ReleaseKeyLoader.FromAssembly(typeof(SupportBundleService).Assembly);
        var releaseOptions = new ReleaseUpdateOptions { InstallTrust = UpdateInstallTrust.ManifestSignedUserConfirmed };
        // Exactly one event, a failed sync drain with code atk.timeout, is recorded; it is looked
        // for in the bundle's event log below.
        var events = new SupportEventLog(Path.Combine(FileSystem.AppDataDirectory, "Support"));
        events.Record("sync", "drain", "Fail", code: "atk.timeout");
        var service = new SupportBundleService(new FiscalTransmissionLedger(db, _profile.Keys), prefs, db,
            new LicenseService(prefs), certs,
            new FiscalDeviceBindingService(new DeviceIdentityService(prefs, _profile.Keys), _profile.Keys, db, certs, prefs),
            new HttpServerService(new JsonReceiptParser(), prefs, null), new DefaultSigningInfoService(),
            new UpdateCheckService(new ReleaseManifestClient(releaseOptions), releaseKeys.Registry, releaseOptions, InstalledBuildReader.Current),
            releaseOptions, new AtkConnectivityDiagnostics(http, prefs), new DataProfilePaths(), events, new OperatorContextStore());

        // BuildAsync returns the zip's bytes and the file name it suggests for saving.
        var (bytes, fileName) = await service.BuildAsync();

        // The name must be the fixed prefix, eight digits, a dash, six digits and .zip.
        Assert.Matches(@"^mimenia-support-\d{8}-\d{6}\.zip$", fileName);
        using var zip = new ZipArchive(new MemoryStream(bytes));
        // The sequence comparison checks order as well as names, so the zip must hold exactly the
        // layout's default entries in that order.
        Assert.Equal(SupportBundleLayout.DefaultEntryNames, zip.Entries.Select(e => e.FullName));
        // A missing entry makes GetEntry return null and fails the test at Open.
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        var manifest = JsonSerializer.Deserialize<SupportBundleManifestModel>(Entry("manifest.json"))!;
        // The numeric BusinessId 812345678 and PosId 11 given at onboarding come back as strings.
        Assert.Equal("812345678", manifest.BusinessNui);
        Assert.Equal("11", manifest.PosId);
        Assert.False(manifest.Redaction.ContainsPrivateKey || manifest.Redaction.ContainsConnectorToken);
        // The JSONL entry holds one event per line; RemoveEmptyEntries drops the empty piece after
        // the last newline.
        var logged = Entry("support-events.jsonl").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonSerializer.Deserialize<SupportEvent>(l)!);
        Assert.Contains(("sync", "drain", "Fail", "atk.timeout"), logged.Select(e => (e.Component, e.Phase, e.Outcome, e.Code)));
        // The expected text has a space after the colon, so it matches only JSON written in that
        // indented form; the case of the letters does not matter.
        Assert.Contains("\"certificatePresent\": true", Entry("certificate-summary.json"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("\"tokenConfigured\": true", Entry("connector-summary.json"), StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("pos.api_token", Entry("prefs-redacted.json"));

        // All entries are joined into one string, so each leak check below covers every file in
        // the zip.
        var everything = string.Concat(zip.Entries.Select(e => Entry(e.FullName)));
        Assert.DoesNotContain(token, everything);
        Assert.DoesNotContain(ProfilePaths.DataDirectory, everything);
        // Each stored key value is split into lines and each trimmed line of at least 40
        // characters is searched for; a 64-character line is checked, a 30-character one is not.
        foreach (var secret in _profile.Keys.Values.Values)
            foreach (var line in secret.Split('\n').Where(l => l.Trim().Length >= 40))
                Assert.DoesNotContain(line.Trim(), everything);
    }

    [Fact]
    public void Diagnostics_ReportIssuanceBlocked_WhileARestoredProfileAwaitsActivation()
    {
        var inputs = new SupportDiagnosticInputs();
        inputs.License.Status = "Active";
        inputs.Certificate.CertificatePresent = true;
        inputs.Certificate.PrivateKeyPresent = "true";
        // License active and certificate and key present, so the pendingActivation binding is the
        // only state left that can block issuance.
        inputs.DeviceBinding.BindingStatus = "pendingActivation";

        var diag = SupportDiagnosticEvaluator.Evaluate(inputs, "2026-01-01T00:00:00Z");

        // The summary reports the verdict as the string "false", not a bool.
        Assert.Equal("false", diag.Summary.SafeToIssueNewCoupons);
    }
}
