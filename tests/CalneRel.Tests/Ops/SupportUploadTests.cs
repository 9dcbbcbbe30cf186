/*
 * Checks that a support bundle reaches the control server unchanged. The test creates the local
 * installation identity and starts the control server with that installation's id and public key.
 * It records three events with different outcomes, saves the operator's context and stores one
 * crash incident. It then has SupportBundleUploader ask the server for a grant and send a zip
 * built by LogsOnlyBundle. Last, it reopens the file the server kept under the returned
 * correlation id and checks each of the three entries.
 */
using System.IO.Compression;
using System.Text.Json;
using CalneRel.Core.Support;
using CalneRel.Services;
using CalneRel.Services.Control;
using CalneRel.Services.Identity;
using CalneRel.Services.Support;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Ops;

/// <summary>
/// "Send to support": a bundle carrying the support event log, the operator's context and the crash
/// incidents is granted by the device-control stand-in (which verifies the installation's signature
/// over its SHA-256 and size) and uploaded; the stand-in keeps exactly those bytes.
/// </summary>
[Collection("Headless")]
public sealed class SupportUploadTests : IDisposable
{
    private readonly TestProfile _profile = new();
    /// <summary>
    /// Uploaded zips land in this temporary directory; Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _uploads = Directory.CreateTempSubdirectory("calnerel-uploads-").FullName;

    public SupportUploadTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _profile.Dispose();
        Directory.Delete(_uploads, recursive: true);
    }

    /// <summary>
    /// SupportBundleService's own pieces for the three logs (its other sources belong to areas not
    /// yet in the build), packed by the program's SupportBundleLayout.
    /// </summary>
    private sealed class LogsOnlyBundle(ISupportEventLog events, IOperatorContextStore context) : ISupportBundleService
    {
        /// <summary>
        /// The zip is built synchronously and wrapped in a completed task; ct is not used, and the
        /// name is always bundle.zip. The crash read uses version "1.0.0" and build "100", the same
        /// values passed to Record in the test.
        /// </summary>
        public Task<(byte[] Zip, string SuggestedFileName)> BuildAsync(CancellationToken ct = default) =>
            Task.FromResult((SupportBundleLayout.BuildZip(new SupportBundlePieces
            {
                SupportEventsJsonl = events.ReadForBundle(),
                OperatorContextJson = JsonSerializer.SerializeToUtf8Bytes(context.Read()),
                CrashIncidentJson = JsonSerializer.SerializeToUtf8Bytes(
                    CrashIncidentStore.ReadForBundle(Path.Combine(ProfilePaths.SettingsDirectory, "no-legacy.log"), "1.0.0", "100")),
            }), "bundle.zip"));
    }

    [Fact]
    public async Task A_bundle_with_the_logs_is_granted_uploaded_and_stored_unchanged()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // The mint lock is a file whose path is resolved from the profile root, so it stays inside
        // the test's profile.
        var identity = new PlanetInstallationIdentityService(_profile.Keys, db,
            new FileInstallationMintLock(FileInstallationMintLock.ResolvePath(_profile.Root)));
        // The installation's id and its SPKI public key in base64 are passed to the server as one
        // "id=key" argument, so the server can check that installation's signature on the grant
        // request.
        var installation = await identity.EnsureLocalInstallationAsync();
        using var server = await StandInServer.StartAsync("ControlServer", "--uploads", _uploads,
            "--installation", installation.PlanetInstallationId + "=" + await identity.TryGetPublicKeySpkiBase64Async());

        var events = new SupportEventLog(Path.Combine(_profile.Root, "Support"));
        // A step disposed after Ok is logged with outcome Ok.
        using (var check = events.Step("update", "check")) check.Ok("UpToDate");
        events.Record("sync", "drain", "Fail", code: "atk.timeout");
        // A step disposed without any outcome call is logged as DidNotComplete, the third outcome
        // asserted below.
        using (events.Step("backup", "run")) { } // never finished
        var context = new OperatorContextStore();
        // The last of the three texts is the one read back later as WhatHappened.
        context.Save("printing", "Shtypja e kuponit", "Kuponi del", "Asgje nuk del");
        // The exception is thrown and caught, not just constructed, so the recorded incident comes
        // from a thrown exception.
        try { throw new InvalidOperationException("printer queue stalled"); }
        catch (Exception e) { CrashIncidentStore.Record("UnobservedTaskException", e, "1.0.0", "100"); }
        var options = new ControlRuntimeOptions { BaseUrl = server.BaseUrl };
        var uploader = new SupportBundleUploader(
            new PlanetControlClient(new PlanetControlHttpClientFactory(options), options), identity, new LogsOnlyBundle(events, context));

        var outcome = await uploader.UploadAsync();

        // On failure, the assertion message shows outcome.Code.
        Assert.True(outcome.Ok, outcome.Code);
        Assert.StartsWith("sup_", outcome.CorrelationId);
        // The server stores the upload as the correlation id plus .zip, so this opens the bytes
        // the server kept, not the local copy.
        using var zip = ZipFile.OpenRead(Path.Combine(_uploads, outcome.CorrelationId + ".zip"));
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        var lines = Entry("support-events.jsonl").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonSerializer.Deserialize<SupportEvent>(l)!).ToList();
        // The events come back in the order they were recorded.
        Assert.Equal(new[] { "Ok", "Fail", "DidNotComplete" }, lines.Select(l => l.Outcome));
        Assert.Equal("atk.timeout", lines[1].Code);
        var operatorContext = JsonSerializer.Deserialize<SupportOperatorContext>(Entry("operator-context.json"))!;
        Assert.True(operatorContext.Provided);
        Assert.Equal("Asgje nuk del", operatorContext.WhatHappened);
        var crash = JsonSerializer.Deserialize<SupportCrashReport>(Entry("crash-incident.json"))!;
        // Assert.Single fails unless the crash report holds exactly one incident.
        Assert.Equal("System.InvalidOperationException", Assert.Single(crash.Incidents).ExceptionType);
    }
}
