/*
 * Assembles a support diagnostics zip from application services and on-device state. BuildAsync
 * verifies the fiscal ledger chain, reads a bounded recent ledger tail and three export bucket
 * counts, and collects preferences, build and device details. It then runs the private Gather
 * helpers to fill per-area summary models, evaluates them, and serializes every piece to indented
 * JSON as UTF-8 bytes for SupportBundleLayout.BuildZip. One UTC timestamp, captured at the start,
 * is reused for every time field, the count window and the file name. Most steps catch their own
 * failures and substitute an error or "unknown" placeholder, so a single broken source does not
 * stop the bundle.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Export;
using CalneRel.Core.Licensing;
using CalneRel.Core.Support;
using CalneRel.Core.Updates;
using CalneRel.Models.Database;
using CalneRel.Services.Backup;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;

namespace CalneRel.Services;

/// <summary>
/// Production assembly of the one-click Support Diagnostics Bundle.
///
/// Gathers redacted, bounded evidence from the same services every other screen reads
/// (license, fiscal cert, device binding, connector, ledger chain + bounded tail, capped
/// export-summary bucket counts, update/ATK/runtime state, meta/prefs) and packages it via
/// <see cref="SupportBundleLayout"/>.
/// </summary>
/// <remarks>
/// Private key / certificate material, the connector token value, document payloads,
/// absolute local paths and the full ledger history are never included.
/// </remarks>
public sealed class SupportBundleService : ISupportBundleService
{
    /// <summary>
    /// These injected services are assigned once in the constructor and only read afterwards. The
    /// class keeps no other instance state, so separate BuildAsync calls share nothing except these
    /// references.
    /// </summary>
    private readonly IFiscalTransmissionLedger _ledger;
    private readonly IPreferencesService _preferences;
    private readonly IDatabaseService _db;
    private readonly ILicenseService _license;
    private readonly IFiscalCertificateService _certificate;
    private readonly IFiscalDeviceBindingService _deviceBinding;
    private readonly IHttpServerService _http;
    private readonly ISigningInfoService _signing;
    private readonly IUpdateCheckService _updateCheck;
    private readonly ReleaseUpdateOptions _updateOptions;
    private readonly IAtkConnectivityDiagnostics _atkConnectivity;
    private readonly IDataProfilePaths _profilePaths;
    /// <summary>
    /// These two are optional. When the event log is null the bundle gets an empty byte array. When
    /// the operator context store is null the bundle gets a context with Provided = false.
    /// </summary>
    private readonly ISupportEventLog? _events;
    private readonly IOperatorContextStore? _operatorContext;

    /// <summary>
    /// The last two parameters default to null. All other dependencies are stored as given, with no
    /// null checks, so a null required service fails only when the step that uses it runs.
    /// </summary>
    public SupportBundleService(IFiscalTransmissionLedger ledger, IPreferencesService preferences,
        IDatabaseService db, ILicenseService license, IFiscalCertificateService certificate,
        IFiscalDeviceBindingService deviceBinding, IHttpServerService http,
        ISigningInfoService signing, IUpdateCheckService updateCheck,
        ReleaseUpdateOptions updateOptions, IAtkConnectivityDiagnostics atkConnectivity,
        IDataProfilePaths profilePaths,
        ISupportEventLog? events = null, IOperatorContextStore? operatorContext = null)
    { _events = events; _operatorContext = operatorContext;
        _ledger = ledger; _preferences = preferences; _db = db; _license = license;
        _certificate = certificate; _deviceBinding = deviceBinding; _http = http; _signing = signing;
        _updateCheck = updateCheck; _updateOptions = updateOptions;
        _atkConnectivity = atkConnectivity;
        _profilePaths = profilePaths; }

    /// <summary>
    /// The file name carries UTC time only to the second, so two builds started in the same second
    /// return the same suggested name. Cancellation is passed only to the ATK connectivity probe.
    /// </summary>
    public async Task<(byte[] Zip, string SuggestedFileName)> BuildAsync(CancellationToken ct = default)
    {
        // This instant is captured once. The meta export time, manifest identity, diagnostic
        // evaluation time, ATK check time and file name therefore all show the same moment.
        var nowUtc = DateTime.UtcNow;
        // This sets the window for the export-candidate counts. A build at time T counts
        // candidates from T minus six years up to T plus one day, so records stamped slightly
        // ahead of the local clock are still included.
        var notBefore = nowUtc.AddYears(-6);
        var notAfter = nowUtc.AddDays(1);
        var jsonOpts = new JsonSerializerOptions { WriteIndented = true };

        // chainIntact stays null when verification throws, which lets the diagnostic inputs tell
        // "not verified" apart from "broken". In that case chainOk, brokenAt and totalRows keep
        // their defaults of false, 0 and 0.
        bool? chainIntact = null;
        var chainOk = false;
        long brokenAt = 0;
        var totalRows = 0;
        string chain;
        // If verification throws, chain becomes "verify failed". That text still flows into
        // meta.json, chain-integrity.txt and the README.
        try
        {
            (chainOk, brokenAt, totalRows) = await _ledger.VerifyChainAsync().ConfigureAwait(true);
            chainIntact = chainOk;
            // The verdict text has three cases. OK with 120 rows gives "Chain intact (120
            // records)". Not OK with brokenAt 57 gives "BROKEN at seq #57". Not OK with brokenAt 0
            // gives the external head / archive boundary mismatch text.
            chain = chainOk ? $"Chain intact ({totalRows} records)"
                : brokenAt > 0 ? $"Chain BROKEN at seq #{brokenAt} ({totalRows} records)"
                : $"Chain BROKEN: external head or archive boundary mismatch ({totalRows} present records)";
        }
        catch { chain = "verify failed"; }

        List<SupportLedgerRow> rows;
        SupportLedgerDigestModel digest;
        string ledgerTailJson;
        // Any failure while fetching, mapping or building the digest replaces the whole tail with
        // a small error object, and the rest of the bundle still builds.
        try
        {
            // The same limit of 500 is passed to SupportLedgerDigest.Build below, so the digest
            // records the bound that was requested here.
            var ledger = await _ledger.GetRecentAsync(500).ConfigureAwait(true);
            rows = new List<SupportLedgerRow>(ledger.Count);
            foreach (var r in ledger) rows.Add(MapRow(r));
            // The digest reuses the verification results from above, so verification must run
            // before this call. After a failed verification the digest receives false, 0 and 0.
            digest = SupportLedgerDigest.Build(rows, chainOk, brokenAt, totalRows, 500);
            ledgerTailJson = JsonSerializer.Serialize(digest, jsonOpts);
        }
        catch { ledgerTailJson = JsonSerializer.Serialize(new { error = "ledger-tail-unavailable" }, jsonOpts); }

        // Sync state from a capped export-candidate count by bucket. No per-row access.
        int? notSent = null, sentUnc = null, rejected = null;
        string syncSummaryJson;
        try
        {
            // The three counts run one after another. If the second query throws, notSent keeps
            // its value while sentUnc and rejected stay null. sync-summary.json then holds only
            // the error object, but the diagnostic inputs still receive that partial set.
            notSent = await _db.CountUntransmittedForExportAsync(UntransmittedBucket.NotTransmitted, notBefore, notAfter).ConfigureAwait(true);
            sentUnc = await _db.CountUntransmittedForExportAsync(UntransmittedBucket.SentUnconfirmed, notBefore, notAfter).ConfigureAwait(true);
            rejected = await _db.CountUntransmittedForExportAsync(UntransmittedBucket.Rejected, notBefore, notAfter).ConfigureAwait(true);
            // The .Value accesses are reached only after all three queries have returned.
            syncSummaryJson = JsonSerializer.Serialize(SupportSyncSummary.Build(notSent.Value, sentUnc.Value, rejected.Value), jsonOpts);
        }
        catch { syncSummaryJson = JsonSerializer.Serialize(new { error = "sync-summary-unavailable" }, jsonOpts); }

        // env keeps the raw channel value for meta.json, the manifest and the README. envLabel
        // reduces it to one of two labels, which the business identity, license scope and
        // certificate summaries use.
        var env = FiscalArtifactChannel.Current;
        var envLabel = FiscalEnvironment.IsProduction(env) ? "PRODUKSION" : "TEST";

        var installed = InstalledBuildReader.Current();
        // Blank version or platform values become "unknown". The build number is formatted with
        // the invariant culture so its digits do not depend on the device locale.
        var appVersion = string.IsNullOrWhiteSpace(installed.VersionDisplay) ? "unknown" : installed.VersionDisplay;
        var appBuild = installed.BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
        var platform = string.IsNullOrWhiteSpace(installed.Platform) ? "unknown" : installed.Platform;
        // This root is read untrimmed from receipt_files_path. It feeds only the meta folder
        // counts and the artifact index; GatherConnectorAsync reads its own root and prefers
        // connector.files.root.
        var connectorRoot = await _preferences.GetAsync("receipt_files_path", "").ConfigureAwait(true);
        // The three fiscal identifiers are trimmed and default to an empty string. Later,
        // NullIfEmpty turns empty values into null in the summary models.
        var businessNui = (await _preferences.GetAsync("fiscal_business_id", "").ConfigureAwait(true))?.Trim() ?? "";
        var branchId = (await _preferences.GetAsync("fiscal_branch_id", "").ConfigureAwait(true))?.Trim() ?? "";
        var posId = (await _preferences.GetAsync("fiscal_pos_id", "").ConfigureAwait(true))?.Trim() ?? "";

        // os_version and device_model go through SafeGet, so a throwing device API yields "n/a"
        // instead of aborting. device_model here is only the idiom, unlike the
        // manufacturer-plus-model string in the diagnostic inputs.
        var meta = JsonSerializer.Serialize(new
        {
            exported_at_utc = nowUtc.ToString("O"),
            app_version = appVersion,
            app_build = appBuild,
            platform,
            os_version = SafeGet(() => Microsoft.Maui.Devices.DeviceInfo.Current.VersionString),
            device_model = SafeGet(() => Microsoft.Maui.Devices.DeviceInfo.Current.Idiom.ToString()),
            environment = env,
            chain_integrity = chain,
            connector_inbox_count = CountConnectorFolders(connectorRoot),
            logging_mode = "Redacted, bounded diagnostics. Contains no private key, credential, token, database, document payload, absolute local path, or full ledger history."
        }, jsonOpts);

        // Recent product artifacts (PDF) — support-safe leaf index only, capped at 50;
        // never the raw receipt payload or account-bearing paths.
        var recentArtifactsJson = JsonSerializer.Serialize(RecentArtifacts(connectorRoot), jsonOpts);

        // Only keys listed in SupportBundleManifest.SafeKeys are read. The ordinal sorted map
        // gives a stable key order in the JSON. A key whose value is blank or whitespace is left
        // out entirely rather than written as empty.
        var prefsMap = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in SupportBundleManifest.SafeKeys)
        {
            var v = await _preferences.GetAsync(key, "").ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(v)) prefsMap[key] = v;
        }
        var prefs = JsonSerializer.Serialize(prefsMap, jsonOpts);

        // READ FIRST summary + per-check evidence + overall health verdict.
        var diagInputs = await GatherDiagnosticInputsAsync(nowUtc, env, envLabel, businessNui, branchId,
            posId, chainIntact, chainOk, brokenAt, totalRows, notSent, sentUnc, rejected).ConfigureAwait(true);
        // The evaluator receives the same timestamp string as the other files. Its
        // Summary.OverallStatus also becomes the status line of the README.
        var diag = SupportDiagnosticEvaluator.Evaluate(diagInputs, nowUtc.ToString("O"));

        // These three run one after another, after the diagnostic inputs. Only the ATK probe takes
        // the cancellation token, and it is the only step here that lets a requested cancellation
        // escape.
        var updateModel = await GatherUpdateSummaryAsync(installed).ConfigureAwait(true);
        var atkModel = await GatherAtkConnectivityAsync(nowUtc, ct).ConfigureAwait(true);
        var runtimeModel = await GatherRuntimeStorageAsync().ConfigureAwait(true);
        // The manifest takes its build hash from the provenance gathered in diagInputs, so
        // manifest.json and build-provenance.json carry the same hash.
        var manifest = JsonSerializer.Serialize(SupportBundleReport.BuildManifest(
            new SupportBundleIdentity(nowUtc.ToString("O"), appVersion, appBuild, platform,
                diagInputs.Build.BuildHash, businessNui, branchId, posId, env)), jsonOpts);
        var redaction = JsonSerializer.Serialize(SupportBundleReport.BuildRedactionReport(), jsonOpts);

        // Each JSON string becomes UTF-8 bytes through Bytes. The support event log is already
        // bytes and is stored as returned.
        var pieces = new SupportBundlePieces
        {
            DiagnosticSummaryJson = Bytes(JsonSerializer.Serialize(diag.Summary, jsonOpts)),
            HealthChecksJson = Bytes(JsonSerializer.Serialize(diag.Checks, jsonOpts)),
            BuildProvenanceJson = Bytes(JsonSerializer.Serialize(diagInputs.Build, jsonOpts)),
            LicenseSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.License, jsonOpts)),
            CertificateSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.Certificate, jsonOpts)),
            DeviceBindingSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.DeviceBinding, jsonOpts)),
            ConnectorSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.Connector, jsonOpts)),
            PrinterSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.Printer, jsonOpts)),
            BackupRestoreSummaryJson = Bytes(JsonSerializer.Serialize(diagInputs.Backup, jsonOpts)),
            UpdateSummaryJson = Bytes(JsonSerializer.Serialize(updateModel, jsonOpts)),
            AtkConnectivityJson = Bytes(JsonSerializer.Serialize(atkModel, jsonOpts)),
            RuntimeStorageSummaryJson = Bytes(JsonSerializer.Serialize(runtimeModel, jsonOpts)),
            ManifestJson = Bytes(manifest),
            RedactionReportJson = Bytes(redaction),
            MetaJson = Bytes(meta),
            PrefsJson = Bytes(prefs),
            LedgerTailJson = Bytes(ledgerTailJson),
            SyncSummaryJson = Bytes(syncSummaryJson),
            ConnectorArtifactsJson = Bytes(recentArtifactsJson),
            CrashIncidentJson = Bytes(CrashIncidentJsonSafe(jsonOpts)),
            SupportEventsJsonl = SupportEventsSafe(),
            OperatorContextJson = Bytes(OperatorContextJsonSafe(jsonOpts)),
            ChainIntegrityTxt = Bytes(chain),
            ReadmeTxt = Bytes(ReadmeText(env, chain, diag.Summary.OverallStatus)),
        };
        // BuildZip receives every piece in one call; entry names and archive layout are decided
        // there, not in this class.
        var zip = SupportBundleLayout.BuildZip(pieces);
        // The name uses the UTC build time to the second, for example
        // "mimenia-support-YYYYMMDD-HHMMSS.zip". Two builds within the same second get the same
        // name.
        var fileName = $"mimenia-support-{nowUtc:yyyyMMdd-HHmmss}.zip";
        return (zip, fileName);
    }

    // ---------------------------------------------------------------------
    // Source models (mirror exactly what each surface reads; never raw secrets).
    // ---------------------------------------------------------------------

    /// <summary>
    /// Gathers the bounded, non-secret telemetry the summary files and the ranked
    /// evaluator consume.
    /// </summary>
    private async Task<SupportDiagnosticInputs> GatherDiagnosticInputsAsync(
        DateTime nowUtc, string env, string envLabel, string businessNui, string branchId, string posId,
        bool? chainIntact, bool chainOk, long brokenAt, int totalRows,
        int? notSent, int? sentUnconfirmed, int? rejected)
    {
        // The installed build is read again here instead of being passed in. The same "unknown"
        // fallbacks are applied, so these values match BuildAsync's whenever the reader returns
        // the same data both times.
        var installed = InstalledBuildReader.Current();
        var platform = string.IsNullOrWhiteSpace(installed.Platform) ? "unknown" : installed.Platform;
        var appVersion = string.IsNullOrWhiteSpace(installed.VersionDisplay) ? "unknown" : installed.VersionDisplay;
        var appBuild = installed.BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
        var osVersion = SafeGet(() => Microsoft.Maui.Devices.DeviceInfo.Current.VersionString);
        // This uses manufacturer plus model through DeviceModelString. meta.json uses only the
        // idiom, so the two files can show different device strings.
        var deviceModel = SafeGet(DeviceModelString);
        // The app.channel database setting is used only as a fallback for the build channel in
        // GatherBuildProvenanceAsync.
        var channel = (await _db.GetSettingAsync("app.channel", null).ConfigureAwait(true))?.Trim() ?? "";
        var businessName = (await _preferences.GetAsync("fiscal_business_name", "").ConfigureAwait(true))?.Trim() ?? "";
        var fiscalizationNumber = (await _preferences.GetAsync("fiscal_fiscalization_number", "").ConfigureAwait(true))?.Trim() ?? "";
        // The flag is true only when the trimmed preference is exactly "1"; values such as "true"
        // or "yes" count as false. It drives the pending-activation binding status,
        // RestoredFromBackup and RestorePending.
        var activationRequired = (await _preferences.GetAsync("fiscal.binding.activation_required", "").ConfigureAwait(true))?.Trim() == "1";
        // The Gather calls in this initializer are awaited in the order written, each after the
        // previous one finishes. ChainBrokenAtSeq is null when the chain is OK or brokenAt is not
        // positive. For example, not OK with 57 gives 57, while not OK with 0, the
        // boundary-mismatch case, gives null.
        var inputs = new SupportDiagnosticInputs
        {
            Business = new BusinessIdentity
            {
                BusinessName = NullIfEmpty(businessName), Nui = NullIfEmpty(businessNui),
                Branch = NullIfEmpty(branchId), Pos = NullIfEmpty(posId), Environment = envLabel,
            },
            Device = new AppDeviceIdentity
            {
                AppName = "MimeNia", AppVersion = appVersion, AppBuild = appBuild,
                Platform = platform, OsVersion = osVersion, DeviceModel = deviceModel,
            },
            Build = await GatherBuildProvenanceAsync(appVersion, appBuild, platform, osVersion, channel).ConfigureAwait(true),
            Sync = new SyncCounts { NotSent = notSent, SentUnconfirmed = sentUnconfirmed, Rejected = rejected },
            Ledger = new LedgerHealth { ChainIntact = chainIntact, ChainBrokenAtSeq = chainOk || brokenAt <= 0 ? null : brokenAt, TotalRows = totalRows },
            License = await GatherLicenseAsync(nowUtc, businessNui, branchId, posId, envLabel).ConfigureAwait(true),
            Certificate = await GatherCertificateAsync(envLabel, fiscalizationNumber, businessNui).ConfigureAwait(true),
            DeviceBinding = await GatherDeviceBindingAsync(platform, deviceModel, activationRequired).ConfigureAwait(true),
            Connector = await GatherConnectorAsync().ConfigureAwait(true),
            Printer = await GatherPrinterAsync(platform).ConfigureAwait(true),
            Backup = await GatherBackupAsync(activationRequired).ConfigureAwait(true),
        };
        return inputs;
    }

    private async Task<LicenseSummaryModel> GatherLicenseAsync(
        DateTime nowUtc, string businessNui, string branchId, string posId, string envLabel)
    {
        // Any exception from the status read or model building returns a summary with Status
        // "unknown" and every other field left at its default.
        try
        {
            var st = await _license.GetStatusAsync().ConfigureAwait(true);
            var payload = st.Payload;
            // An empty scope text becomes a null ScopeMismatchReason in the model below.
            var scopeMismatch = LicenseScopeText.Full(st.Scope);
            // DaysRemaining is floored, so an expiry 2.7 days ahead reports 2 and one 0.3 days
            // past reports -1. GraceDaysRemaining is reported only while ExpiredInGrace is set. In
            // the licensed scope only the NUI is normalized by NullIfEmpty; branch, POS and
            // environment are copied from the payload as-is.
            return new LicenseSummaryModel
            {
                Status = st.State.ToString(),
                EnforcementResult = DeriveEnforcement(st),
                ExpiresAtUtc = payload is null ? null : payload.ValidUntil.ToUniversalTime().ToString("O"),
                DaysRemaining = payload is null ? null : (int?)Math.Floor((payload.ValidUntil.ToUniversalTime() - nowUtc).TotalDays),
                ExpiredInGrace = st.ExpiredInGrace,
                GraceEndsAtUtc = st.GraceEndsAtUtc?.ToUniversalTime().ToString("O"),
                GraceDaysRemaining = st.ExpiredInGrace ? st.GraceDaysRemaining : (int?)null,
                KeyId = payload is null || string.IsNullOrWhiteSpace(payload.LicenseId) ? null : payload.LicenseId,
                LicensedScope = payload is null ? null : new ScopeModel
                {
                    Nui = NullIfEmpty(payload.BusinessNui), Branch = payload.BranchId, Pos = payload.PosId,
                    Environment = payload.Environment,
                },
                CurrentDeviceScope = new ScopeModel
                {
                    Nui = NullIfEmpty(businessNui), Branch = NullIfEmpty(branchId),
                    Pos = NullIfEmpty(posId), Environment = envLabel,
                },
                ScopeMismatchReason = string.IsNullOrEmpty(scopeMismatch) ? null : scopeMismatch,
                WarningOrBlockReason = string.IsNullOrWhiteSpace(st.Reason) ? null : st.Reason,
            };
        }
        catch { return new LicenseSummaryModel { Status = "unknown" }; }
    }

    private async Task<CertificateSummaryModel> GatherCertificateAsync(string envLabel,
        string fiscalizationNumber, string businessNui)
    {
        // If either certificate call throws, the summary reports no certificate and "unknown" for
        // the private key.
        try
        {
            var status = await _certificate.GetCertificateStatusAsync().ConfigureAwait(true);
            // The onboarding result is what is reported as PrivateKeyPresent, so no key material
            // is read here.
            var onboarded = await _certificate.IsOnboardedAsync().ConfigureAwait(true);
            return new CertificateSummaryModel
            {
                CertificatePresent = status.HasCertificate,
                PrivateKeyPresent = SupportTri.Of(onboarded),
                Subject = status.Subject,
                Nui = NullIfEmpty(businessNui),
                ExpiresAtUtc = status.NotAfter?.ToUniversalTime().ToString("O"),
                DaysRemaining = status.DaysUntilExpiry,
                IsExpired = status.IsExpired,
                ExpiringSoon = status.ExpiresWithin30Days,
                PublicFingerprint = status.FingerprintSha256,
                Environment = envLabel,
                FiscalizationNumberConfigured = !string.IsNullOrWhiteSpace(fiscalizationNumber),
            };
        }
        catch { return new CertificateSummaryModel { CertificatePresent = false, PrivateKeyPresent = "unknown" }; }
    }

    /// <summary>
    /// Device binding status; a pending activation wins over the binding decision.
    /// </summary>
    private async Task<DeviceBindingSummaryModel> GatherDeviceBindingAsync(
        string platform, string deviceModel, bool activationRequired)
    {
        // A failing status read gives BindingStatus "unknown" with the other fields at their
        // defaults.
        try
        {
            var s = await _deviceBinding.GetStatusAsync().ConfigureAwait(true);
            // The status is chosen in this order. Not applicable gives "unknown", and a required
            // activation gives "pendingActivation" regardless of the decision. Otherwise
            // BindOnFirstUse gives "missing" and Block gives "mismatch". Any other decision gives
            // "bound" if a binding exists, else "missing".
            var status = !s.Applicable ? "unknown"
                : activationRequired ? "pendingActivation"
                : s.Decision switch
                {
                    DeviceBindingDecision.BindOnFirstUse => "missing",
                    DeviceBindingDecision.Block => "mismatch",
                    _ => s.HasBinding ? "bound" : "missing",
                };
            // DeviceFingerprintHash is filled from the masked current serial, and a blank serial
            // becomes null. Fresh ATK onboarding is flagged only for the "mismatch" and
            // "pendingActivation" statuses.
            return new DeviceBindingSummaryModel
            {
                BindingStatus = status,
                DeviceFingerprintHash = NullIfEmpty(s.CurrentSerialMasked),
                Platform = platform,
                DeviceModel = deviceModel,
                RestoredFromBackup = SupportTri.Of(activationRequired),
                RequiresFreshAtkOnboarding = status == "mismatch" || status == "pendingActivation",
            };
        }
        catch { return new DeviceBindingSummaryModel { BindingStatus = "unknown" }; }
    }

    private async Task<ConnectorSummaryModel> GatherConnectorAsync()
    {
        // Any failing read returns a default-constructed summary, which drops every field gathered
        // so far.
        try
        {
            // The root comes from connector.files.root, falling back to receipt_files_path when
            // blank. Both values are trimmed.
            var root = (await _preferences.GetAsync("connector.files.root", "").ConfigureAwait(true))?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(root))
                root = (await _preferences.GetAsync("receipt_files_path", "").ConfigureAwait(true))?.Trim() ?? "";
            // Token presence only; the value itself is never emitted.
            var token = (await _preferences.GetAsync("pos.api_token", "").ConfigureAwait(true))?.Trim() ?? "";
            // LAN exposure counts as true below if either this preference or the running server
            // reports it.
            var lan = await _preferences.GetAsync("connector.http.expose_lan", false).ConfigureAwait(true);
            // The raw value defaults to "0". A value that does not parse, or parses to zero or
            // less, reports "none".
            var legacyRaw = (await _preferences.GetAsync("connector_legacy_v0_file_count", "0").ConfigureAwait(true))?.Trim() ?? "0";
            var catalogPolicy = (await _db.GetSettingAsync("connector.catalog.max_policy", null).ConfigureAwait(true))?.Trim();
            // Each count is null when the root is blank or missing, and also when that subfolder
            // is missing or unreadable.
            var (inbox, processing, completed, failed, quarantine) = ConnectorCounts(root);
            // If a server property throws, SafeBool returns false, so the server reads as
            // "stopped" and contributes no LAN exposure. StrictStatus is left null here.
            return new ConnectorSummaryModel
            {
                FileDropRootConfigured = !string.IsNullOrWhiteSpace(root),
                FileDropRootExists = !string.IsNullOrWhiteSpace(root) && SafeDirExists(root),
                Inbox = inbox, Processing = processing, Completed = completed, Failed = failed, Quarantine = quarantine,
                LegacyV0 = int.TryParse(legacyRaw, out var legacy) && legacy > 0 ? "present" : "none",
                StrictStatus = null,
                CatalogPolicyCap = NullIfEmpty(catalogPolicy),
                HttpServer = SafeBool(() => _http.IsRunning) ? "running" : "stopped",
                LanExposed = SafeBool(() => _http.IsLanExposed) || lan,
                TokenConfigured = !string.IsNullOrWhiteSpace(token),
            };
        }
        catch { return new ConnectorSummaryModel(); }
    }

    /// <summary>
    /// Version + signing identity with every unprovable field reported as unknown.
    /// The channel comes from the TelradorBuildChannel assembly metadata, falling back to the
    /// <paramref name="channelSetting"/> (`app.channel` setting).
    /// </summary>
    private async Task<BuildProvenance> GatherBuildProvenanceAsync(
        string appVersion, string appBuild, string platform, string osVersion, string channelSetting)
    {
        // The QA-keys flag is read once and feeds the channel, QaKeysEnabled and OfficialBuild
        // fields.
        var qaTrusted = LicenseSigningKeys.QaKeysTrusted;
        // Assembly metadata wins. If it is absent or blank, the trimmed app.channel setting is
        // used, and if both are blank the declared channel is null.
        var declaredChannel = AsmMeta("TelradorBuildChannel") ?? NullIfEmpty(channelSetting);
        var buildHash = AsmMeta("TelradorBuildHash");
        var buildTs = AsmMeta("TelradorBuildTimestampUtc");
        string? signer = null;
        // A signer lookup failure is swallowed, and the fingerprint below becomes "unknown".
        try { signer = await _signing.GetPackageSignerSha256Async().ConfigureAwait(true); } catch { }
        // Blank hash, timestamp or signer values become "unknown" instead of being left out.
        // DeriveChannel is passed false as its first argument on every call from here.
        return new BuildProvenance
        {
            AppVersion = appVersion, AppBuild = appBuild, Platform = platform, OsVersion = osVersion,
            BuildHash = string.IsNullOrWhiteSpace(buildHash) ? "unknown" : buildHash,
            BuildTimestampUtc = string.IsNullOrWhiteSpace(buildTs) ? "unknown" : buildTs,
            BuildChannel = SupportBuildProvenance.DeriveChannel(false, qaTrusted, declaredChannel),
            QaKeysEnabled = SupportTri.Of(qaTrusted),
            OfficialBuild = SupportBuildProvenance.DeriveOfficialBuild(qaTrusted),
            SigningFingerprint = string.IsNullOrWhiteSpace(signer) ? "unknown" : signer,
        };
    }

    /// <summary>Assembly metadata value by key, or null when absent / not yet supplied.</summary>
    private static string? AsmMeta(string key)
    {
        try
        {
            // Keys match by case-sensitive ordinal comparison, and the first matching attribute
            // decides the result. A whitespace value returns null even if a later attribute has
            // the same key.
            foreach (var a in System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
                if (string.Equals(a.Key, key, StringComparison.Ordinal))
                    return string.IsNullOrWhiteSpace(a.Value) ? null : a.Value;
        }
        catch { }
        return null;
    }

    private async Task<PrinterSummaryModel> GatherPrinterAsync(string platform)
    {
        try
        {
            string? selected;
            // On Windows the printer name comes from the selected_printer preference. On other
            // platforms it comes from the bluetooth.printer_address database setting.
            if (OperatingSystem.IsWindows())
                selected = (await _preferences.GetAsync("selected_printer", "").ConfigureAwait(true))?.Trim();
            else
                selected = (await _db.GetSettingAsync("bluetooth.printer_address", null).ConfigureAwait(true))?.Trim();

            var model = new PrinterSummaryModel
            {
                Status = "unknown",
                SelectedPrinter = NullIfEmpty(selected),
                Platform = platform,
            };

            // Malformed telemetry JSON throws into the outer catch. That returns a fresh model and
            // discards the selected printer already read above.
            var raw = await _db.GetSettingAsync("telemetry.printer", null).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var telemetry = JsonSerializer.Deserialize<PrinterTelemetry>(raw);
                if (telemetry != null)
                {
                    model.LastAttemptAtUtc = telemetry.AttemptAtUtc;
                    model.LastResult = telemetry.Result;
                    model.LastErrorCategory = telemetry.ErrorCategory;
                    model.LastPrintError = telemetry.ErrorMessage;
                    model.PdfFallbackUsed = SupportTri.Of(telemetry.PdfFallbackUsed);
                    model.ShareSaveUsed = SupportTri.Of(telemetry.ShareSaveUsed);
                    // Fall back to the printer recorded with the last attempt when none is selected.
                    if (string.IsNullOrWhiteSpace(model.SelectedPrinter) && !string.IsNullOrWhiteSpace(telemetry.PrinterName))
                        model.SelectedPrinter = NullIfEmpty(telemetry.PrinterName);
                    // Result is compared case-insensitively: "success" gives "ok" and "failure"
                    // gives "warning". Any other value, including null, gives "unknown". Without
                    // telemetry the status stays "unknown".
                    model.Status = string.Equals(telemetry.Result, "success", StringComparison.OrdinalIgnoreCase) ? "ok"
                        : string.Equals(telemetry.Result, "failure", StringComparison.OrdinalIgnoreCase) ? "warning" : "unknown";
                }
            }
            return model;
        }
        catch { return new PrinterSummaryModel { Status = "unknown", Platform = platform }; }
    }

    private async Task<BackupRestoreSummaryModel> GatherBackupAsync(bool activationRequired)
    {
        try
        {
            // RestorePending mirrors the same activation-required flag used for device binding.
            var model = new BackupRestoreSummaryModel
            {
                RestorePending = SupportTri.Of(activationRequired),
            };

            // Malformed backup telemetry throws into the outer catch, which returns an empty model
            // and loses RestorePending as well.
            var raw = await _db.GetSettingAsync("telemetry.backup", null).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var telemetry = JsonSerializer.Deserialize<BackupTelemetry>(raw);
                if (telemetry != null)
                {
                    model.LastBackupAtUtc = telemetry.LastBackupAtUtc;
                    model.LastBackupFailedAtUtc = telemetry.LastBackupFailedAtUtc;
                    model.LastBackupError = telemetry.LastBackupError;
                }
            }

            // Restore outcome from the app-owned result record: outcome + timestamp only.
            try
            {
                // The restore record is read from the static ProfilePaths.DataDirectory, not the
                // injected _profilePaths. Its own try keeps the backup telemetry when this read
                // fails.
                var restore = RestoreApplier.TryReadResult(ProfilePaths.DataDirectory);
                // A missing record or a blank outcome leaves RestoreState and LastRestoreAtUtc
                // unset.
                if (restore != null && !string.IsNullOrWhiteSpace(restore.Outcome))
                {
                    model.RestoreState = restore.Outcome;
                    model.LastRestoreAtUtc = NullIfEmpty(restore.Utc);
                }
            }
            catch { /* record unreadable → state stays unknown, never invented */ }

            return model;
        }
        catch { return new BackupRestoreSummaryModel(); }
    }

    private async Task<UpdateSummaryModel> GatherUpdateSummaryAsync(InstalledBuild installed)
    {
        // These configuration reads are outside any try, so an exception here propagates out of
        // GatherUpdateSummaryAsync and BuildAsync.
        var model = new UpdateSummaryModel
        {
            InstalledVersion = string.IsNullOrWhiteSpace(installed.VersionDisplay) ? "unknown" : installed.VersionDisplay,
            InstalledBuild = installed.BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
            Channel = string.IsNullOrWhiteSpace(_updateOptions.Channel) ? "unknown" : _updateOptions.Channel,
            OriginConfigured = _updateOptions.HasOrigin,
            ReleaseTrustConfigured = _updateCheck.IsConfigured,
            PublisherConfigured = !string.IsNullOrWhiteSpace(_updateOptions.WindowsPublisherThumbprint),
        };
        try
        {
            // Any non-blank pending-attempt preference counts as a pending handoff.
            model.PendingHandoff = !string.IsNullOrWhiteSpace(
                await _preferences.GetAsync("update.pending_attempt", "").ConfigureAwait(true));
        }
        catch { }

        // Each try is independent, so a failing preference read does not prevent the telemetry
        // from being read, and the reverse also holds.
        try
        {
            var raw = await _db.GetSettingAsync("telemetry.update", null).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var telemetry = JsonSerializer.Deserialize<UpdateTelemetry>(raw);
                if (telemetry != null)
                {
                    model.LastEventAtUtc = telemetry.RecordedAtUtc;
                    model.LastStage = telemetry.Stage;
                    model.LastOutcome = telemetry.Outcome;
                    model.LastCode = telemetry.Code;
                    model.TargetVersion = telemetry.TargetVersion;
                    model.TargetBuild = telemetry.TargetBuild;
                }
            }
        }
        catch { }

        return model;
    }

    private async Task<AtkConnectivitySummaryModel> GatherAtkConnectivityAsync(
        DateTime nowUtc, CancellationToken ct)
    {
        try
        {
            // The probe honours the token. If cancellation was requested, the cancellation
            // exception is rethrown by the filter below. Any other OperationCanceledException,
            // such as one raised without the caller cancelling, falls through to the generic
            // "unknown" result.
            var result = await _atkConnectivity.TestAsync(ct).ConfigureAwait(true);
            string? endpointHost = null;
            // Only the host part is kept. A null or malformed BaseUrl makes the Uri constructor
            // throw, and EndpointHost stays null.
            try { endpointHost = new Uri(result.BaseUrl).Host; } catch { }
            // Detail goes through SupportTelemetry.Redact with a limit of 160 before it enters the
            // bundle.
            return new AtkConnectivitySummaryModel
            {
                CheckedAtUtc = nowUtc.ToString("O"),
                Status = result.Status.ToString(),
                Environment = result.Environment,
                EndpointHost = endpointHost,
                Detail = SupportTelemetry.Redact(result.Detail, 160),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // The fallback reports the current artifact channel as the environment, because the
            // probe result is not available.
            return new AtkConnectivitySummaryModel
            {
                CheckedAtUtc = nowUtc.ToString("O"),
                Status = "unknown",
                Environment = FiscalArtifactChannel.Current,
            };
        }
    }

    private async Task<RuntimeStorageSummaryModel> GatherRuntimeStorageAsync()
    {
        // The existence checks go through Safe helpers, so an exception reads as "not present".
        // The database file is looked up by its fixed name inside the data directory.
        var model = new RuntimeStorageSummaryModel
        {
            DataDirectoryPresent = SafeDirExists(_profilePaths.DataDirectory),
            SettingsDirectoryPresent = SafeDirExists(_profilePaths.SettingsDirectory),
            DatabaseFilePresent = SafeFileExists(Path.Combine(_profilePaths.DataDirectory, "sefmanager.db")),
        };
        try
        {
            // If the initialization check throws, DatabaseInitialized is recorded as "unknown".
            var dbInit = await _db.IsDatabaseInitializedAsync().ConfigureAwait(true);
            model.DatabaseInitialized = SupportTri.Of(dbInit);
        }
        catch { model.DatabaseInitialized = "unknown"; }
        try
        {
            // The data directory is resolved to a full path before its root is taken. When the
            // root is blank or the drive query throws, AvailableDiskBytes stays unset.
            var root = Path.GetPathRoot(Path.GetFullPath(_profilePaths.DataDirectory));
            if (!string.IsNullOrWhiteSpace(root))
                model.AvailableDiskBytes = new DriveInfo(root).AvailableFreeSpace;
        }
        catch { }
        try
        {
            // Each incident field is truncated through Bounded: stage, exception type and
            // fingerprint to 80, and the time to 40. An unreadable store leaves them unset.
            var incident = StartupDatabaseIncidentStore.TryRead();
            if (incident != null)
            {
                // Normalized again before entering bundle JSON.
                model.StartupIncidentStage = SupportTelemetry.Bounded(incident.Stage, 80);
                model.StartupIncidentExceptionType = SupportTelemetry.Bounded(incident.ExceptionType, 80);
                model.StartupIncidentFingerprint = SupportTelemetry.Bounded(incident.ErrorFingerprint, 80);
                model.StartupIncidentAtUtc = SupportTelemetry.Bounded(incident.RecordedAtUtc, 40);
            }
        }
        catch { }
        // The crash log is checked only on Windows, in LocalApplicationData. Only existence, size
        // and last write time are recorded, not its content.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var crash = new FileInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneRel_crash.log"));
                model.CrashLogPresent = crash.Exists;
                if (crash.Exists)
                {
                    model.CrashLogBytes = crash.Length;
                    model.CrashLogModifiedAtUtc = crash.LastWriteTimeUtc.ToString("O");
                }
            }
            catch { }
        }
        return model;
    }

    /// <summary>one-word enforcement result consumed by the proof bundle.</summary>
    private static string DeriveEnforcement(LicenseUiStatus st)
    {
        // The order decides the result. A scope block wins over everything else, so an expired
        // license in grace with a scope block gives "block". Tampered or revoked states block.
        // Expired gives "warn" in grace and "block" otherwise. Then warnings give "warn", and
        // anything else gives "allow".
        if (st.ScopeBlocksIssuance) return "block";
        if (st.State is LicenseState.Tampered or LicenseState.Revoked) return "block";
        if (st.State == LicenseState.Expired) return st.ExpiredInGrace ? "warn" : "block";
        if (st.IsWarning) return "warn";
        return "allow";
    }

    private static (int? inbox, int? processing, int? completed, int? failed, int? quarantine) ConnectorCounts(string root)
    {
        // The local function captures root and returns null for a missing or unreadable subfolder,
        // so one bad folder does not hide the other counts.
        int? Count(string sub)
        {
            try
            {
                var p = Path.Combine(root, sub);
                // GetFiles counts only files directly in the folder; subdirectories and their
                // files are not counted.
                return Directory.Exists(p) ? Directory.GetFiles(p).Length : null;
            }
            catch { return null; }
        }
        // A blank or missing root gives five nulls, which the summary uses for "no data" rather
        // than zero.
        if (string.IsNullOrWhiteSpace(root) || !SafeDirExists(root))
            return (null, null, null, null, null);
        return (Count("inbox"), Count("processing"), Count("completed"), Count("failed"), Count("quarantine"));
    }

    private static string DeviceModelString()
    {
        var manufacturer = Microsoft.Maui.Devices.DeviceInfo.Current.Manufacturer ?? "";
        var model = Microsoft.Maui.Devices.DeviceInfo.Current.Model ?? "";
        // Blank parts are skipped before joining. Manufacturer "X" with model "Y" gives "X Y", "X"
        // with a blank model gives "X", and two blank parts fall back to the idiom.
        var combined = string.Join(" ", new[] { manufacturer, model }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        return string.IsNullOrWhiteSpace(combined) ? Microsoft.Maui.Devices.DeviceInfo.Current.Idiom.ToString() : combined;
    }
    // ---------------------------------------------------------------------
    // Field mapping + helpers.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Maps one ledger row to the support row shape.
    /// </summary>
    private static SupportLedgerRow MapRow(FiscalTransmissionLog r) => new()
    {
        Seq = r.Seq,
        TimestampUtc = DateTime.SpecifyKind(r.TimestampUtc, DateTimeKind.Utc).ToString("O"),
        Phase = r.Phase,
        Trigger = r.Trigger,
        TransactionNumber = r.TransactionNumber,
        Nuikf = r.Nuikf,
        AtkTransactionId = r.AtkTransactionId,
        AttemptNumber = r.AttemptNumber,
        Environment = r.Environment,
        HttpStatus = r.HttpStatus,
        Verdict = r.Verdict,
    };

    /// <summary>Index of the newest PDF artifacts (leaf name, size, time), capped at 50.</summary>
    private static object RecentArtifacts(string? root)
    {
        // Every result shape includes cap = 50. Only the fields that apply to each case are added.
        if (string.IsNullOrWhiteSpace(root))
            return new { configured = false, cap = 50 };
        var dir = Path.Combine(root, "artifacts");
        // This existence check is outside the try. An unconfigured root and a missing artifacts
        // folder are reported as separate states.
        if (!Directory.Exists(dir))
            return new { configured = true, exists = false, cap = 50 };
        try
        {
            // Only *.pdf files directly in the artifacts folder are listed, newest first by last
            // write time. At most 50 are kept, each with its leaf name, size and UTC time.
            var files = new DirectoryInfo(dir).GetFiles("*.pdf")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(50)
                .Select(f => new { name = f.Name, bytes = f.Length, modified_utc = f.LastWriteTimeUtc.ToString("O") })
                .ToArray();
            return new { configured = true, exists = true, cap = 50, count = files.Length, files };
        }
        catch
        {
            return new { configured = true, error = "artifact-index-unavailable", cap = 50 };
        }
    }

    /// <summary>Connector folder file counts; -1 when a folder is missing or unreadable.</summary>
    private static object CountConnectorFolders(string? root)
    {
        // Unlike ConnectorCounts, this version reports -1 for a missing or unreadable folder. It
        // is only called after root has been checked as non-blank and existing.
        int Count(string sub)
        {
            var p = Path.Combine(root!, sub);
            try { return Directory.Exists(p) ? Directory.GetFiles(p).Length : -1; }
            catch { return -1; }
        }
        // A root that is set but does not exist reports configured = true and exists = false, with
        // no counts.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return new { configured = !string.IsNullOrWhiteSpace(root), exists = false };
        return new
        {
            configured = true,
            exists = true,
            inbox = Count("inbox"),
            processing = Count("processing"),
            completed = Count("completed"),
            failed = Count("failed"),
            quarantine = Count("quarantine"),
        };
    }

    private static bool SafeDirExists(string p)
    {
        // Any exception from the check reads as false, so a permission problem looks the same as a
        // missing folder.
        try { return Directory.Exists(p); }
        catch { return false; }
    }

    private static bool SafeFileExists(string p)
    {
        try { return File.Exists(p); }
        catch { return false; }
    }

    private static bool SafeBool(Func<bool> f)
    {
        // Any exception from the delegate reads as false.
        try { return f(); }
        catch { return false; }
    }

    /// <summary>
    /// This returns the trimmed value, or null when the input is null, empty or whitespace.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string SafeGet(Func<string> f)
    {
        // Any exception from the delegate yields the literal "n/a".
        try { return f(); }
        catch { return "n/a"; }
    }

    /// <summary>
    /// GetBytes writes no byte-order mark, so each entry starts directly with its JSON or text.
    /// </summary>
    private static byte[] Bytes(string s) => System.Text.Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// The file list is fixed text and is not derived from the pieces object. Adding or renaming a
    /// piece means editing this list by hand.
    /// </summary>
    private static string ReadmeText(string env, string chain, string overallStatus) =>
        "MimeNia — Support Diagnostics Bundle\n" +
        "=======================================\n" +
        "\n" +
        "Overall status: " + overallStatus + "\n" +
        "ATK environment: " + env + "\n" +
        "Ledger integrity: " + chain + "\n" +
        "\n" +
        "READ FIRST: diagnostic-summary.json (overall status, top findings, recommended next actions).\n" +
        "\n" +
        "Contents (bounded, support-oriented):\n" +
        "  diagnostic-summary.json    overall status + ranked findings + recommended next actions (READ FIRST)\n" +
        "  health-checks.json         every evaluated check with status + evidence\n" +
        "  build-provenance.json      app version/build/platform/OS + channel + QA-keys/official-build + signer (unknown where not provable)\n" +
        "  license-summary.json       license status/scope/enforcement (NO token)\n" +
        "  certificate-summary.json   cert present + private-key-present boolean + expiry (NO key material)\n" +
        "  device-binding-summary.json binding status + masked fingerprint (NO binding token)\n" +
        "  connector-summary.json     connector health + folder counts (NO token)\n" +
        "  printer-summary.json       configured printer + last print result/error-category/PDF-fallback (bounded, redacted)\n" +
        "  backup-restore-summary.json last manual backup success/failure + restore outcome (redacted reasons only)\n" +
        "  update-summary.json       installed build + update configuration + last stable outcome code\n" +
        "  atk-connectivity.json     live non-fiscal DNS/TLS/HTTP probe to the configured ATK environment\n" +
        "  runtime-storage-summary.json database/storage/crash evidence without raw logs or local paths\n" +
        "  manifest.json              bundle format version + install identity + redaction flags\n" +
        "  redaction-report.json      explicit declaration of what was excluded/redacted\n" +
        "  meta.json                  app version, platform, environment, connector folder counts\n" +
        "  prefs-redacted.json        non-sensitive settings only (allowlist)\n" +
        "  ledger-tail.json           BOUNDED tail (last N rows) + phase counts + chain verdict (NOT full history)\n" +
        "  sync-summary.json          outstanding NotSent / SentUnconfirmed / Rejected counts\n" +
        "  connector-artifacts.json   recent connector artifact index\n" +
        "  chain-integrity.txt        hash-chain verification verdict\n" +
        "\n" +
        "This bundle is REDACTED and BOUNDED: no private key, certificate private material, connector token,\n" +
        "document payloads, absolute local paths, database, or full fiscal-ledger history. The FULL ledger export is available only to an\n" +
        "administrator via Fiscal Confirmation -> Export. Safe to send to Planet support.\n";

    /// <summary>
    /// Bounded crash incident projection for the support bundle; falls back to an empty
    /// report on failure.
    /// </summary>
    private string CrashIncidentJsonSafe(JsonSerializerOptions jsonOpts)
    {
        try
        {
            // This reads the same crash log path as GatherRuntimeStorageAsync but without the
            // Windows check, and passes the app version display and the build number string. Any
            // failure yields a default SupportCrashReport.
            return JsonSerializer.Serialize(
                CrashIncidentStore.ReadForBundle(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneRel_crash.log"),
                    AppVersionDisplay.Current(),
                    InstalledBuildNumberSafe()),
                jsonOpts);
        }
        catch
        {
            return JsonSerializer.Serialize(new SupportCrashReport(), jsonOpts);
        }
    }

    /// <summary>Privacy-safe support event log (sorted JSONL). Safe on failure.</summary>
    private byte[] SupportEventsSafe()
    {
        // A missing event log, a null result or a read failure each give an empty byte array.
        try { return _events?.ReadForBundle() ?? []; }
        catch { return []; }
    }

    /// <summary>Optional OPERATOR-SUPPLIED support context; explicitly unprovided by
    /// default. Safe on failure.</summary>
    private string OperatorContextJsonSafe(JsonSerializerOptions jsonOpts)
    {
        try
        {
            // A missing store or a null Read result both give a context with Provided = false.
            return JsonSerializer.Serialize(_operatorContext?.Read()
                ?? new SupportOperatorContext { Provided = false }, jsonOpts);
        }
        catch
        {
            return JsonSerializer.Serialize(new SupportOperatorContext { Provided = false }, jsonOpts);
        }
    }

    /// <summary>Installed build number; null when unreadable.</summary>
    private static string? InstalledBuildNumberSafe()
    {
        // The build number is formatted here with the current culture, unlike the InvariantCulture
        // calls above. A read failure gives null.
        try { return InstalledBuildReader.Current().BuildNumber?.ToString(); }
        catch { return null; }
    }
}
