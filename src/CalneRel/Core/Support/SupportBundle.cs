using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;
/// <summary>
/// Build provenance labels. A debug build is always reported as
/// <c>"debug"</c>, a build trusting QA keys as <c>"qa"</c>; otherwise the
/// configured channel is used, and an app that cannot vouch for its own
/// provenance keeps <c>"unknown"</c>.
/// </summary>
public static class SupportBuildProvenance
{
    public static string DeriveChannel(bool isDebug, bool qaKeysTrusted, string? channelProperty)
    {
        // Debug wins over QA keys, and both win over any configured channel.
        if (isDebug) return "debug";
        if (qaKeysTrusted) return "qa";
        var channel = channelProperty?.Trim();
        // A null, empty or whitespace-only channel property reports "unknown"; otherwise the
        // trimmed value is used as given.
        return string.IsNullOrEmpty(channel) ? "unknown" : channel;
    }

    /// <summary>
    /// Never reports "true": trusting QA keys marks the build unofficial, and nothing else can
    /// prove it official.
    /// </summary>
    public static string DeriveOfficialBuild(bool qaKeysTrusted) => qaKeysTrusted ? "false" : "unknown";
}

public sealed record SupportBundleSection(string Name, byte[] Content);
public sealed class SupportBundlePieces
{
    /// <summary>Compact incident summary.</summary>
    public byte[] DiagnosticSummaryJson = System.Array.Empty<byte>();
    /// <summary>Reference-only connectivity/ER(P) health projection.</summary>
    public byte[] HealthChecksJson = System.Array.Empty<byte>();
    /// <summary>Audited deployment identity: ENV, SPKI pin fingerprint, ATK config revision.</summary>
    public byte[] BuildProvenanceJson = System.Array.Empty<byte>();
    /// <summary>License status/expiry without the token or claim secrets.</summary>
    public byte[] LicenseSummaryJson = System.Array.Empty<byte>();
    /// <summary>Certificate/profile identifiers and validity, MF/CA-07.</summary>
    public byte[] CertificateSummaryJson = System.Array.Empty<byte>();
    /// <summary>Device-custody presence/thumbprints; never the private-key export.</summary>
    public byte[] DeviceBindingSummaryJson = System.Array.Empty<byte>();
    /// <summary>Connector enabled state, protocol, health, bind scope; never co-host bindings.</summary>
    public byte[] ConnectorSummaryJson = System.Array.Empty<byte>();
    /// <summary>Printer configuration/status, MF/PRN-01; drivers, ports and queue names.</summary>
    public byte[] PrinterSummaryJson = System.Array.Empty<byte>();
    /// <summary>Sanitised backup/restore codes and last-safe-point statuses, MF/RES-02.</summary>
    public byte[] BackupRestoreSummaryJson = System.Array.Empty<byte>();
    /// <summary>Signed-update trust facts, MF/UPD-01; never package URLs or update HTTP bodies.</summary>
    public byte[] UpdateSummaryJson = System.Array.Empty<byte>();
    /// <summary>Status-code-only browser connectivity probe, MF/UX-01.</summary>
    public byte[] AtkConnectivityJson = System.Array.Empty<byte>();
    /// <summary>Local preference names, retention posture and schema versions, MF/STO-01.</summary>
    public byte[] RuntimeStorageSummaryJson = System.Array.Empty<byte>();
    public byte[] ManifestJson = System.Array.Empty<byte>();
    public byte[] RedactionReportJson = System.Array.Empty<byte>();
    public byte[] MetaJson = System.Array.Empty<byte>();
    public byte[] PrefsJson = System.Array.Empty<byte>();
    public byte[] LedgerTailJson = System.Array.Empty<byte>();
    public byte[] SyncSummaryJson = System.Array.Empty<byte>();
    public byte[] ConnectorArtifactsJson = System.Array.Empty<byte>();
    public byte[] ChainIntegrityTxt = System.Array.Empty<byte>();
    public byte[] ReadmeTxt = System.Array.Empty<byte>();
    /// <summary>Newest local crash incident, redacted.</summary>
    public byte[] CrashIncidentJson = System.Array.Empty<byte>();
    /// <summary>SupportEvent JSONL ring.</summary>
    public byte[] SupportEventsJsonl = System.Array.Empty<byte>();
    /// <summary>Operator-entered incident descriptor.</summary>
    public byte[] OperatorContextJson = System.Array.Empty<byte>();
}
/// <summary>
/// Authoritative entry list and physical ZIP writing.
/// </summary>
public static class SupportBundleLayout
{
    public const int LedgerTailCap = 500;

    public static IReadOnlyList<SupportBundleSection> Assemble(SupportBundlePieces pieces)
    {
        // Null pieces throw here rather than producing an empty bundle.
        if (pieces == null) throw new ArgumentNullException(nameof(pieces));
        // The entry order here is the ZIP entry order, and it matches DefaultEntryNames; add or
        // rename an entry in both places.
        return new[]
        {
            new SupportBundleSection("diagnostic-summary.json", pieces.DiagnosticSummaryJson),
            new SupportBundleSection("health-checks.json", pieces.HealthChecksJson),
            new SupportBundleSection("build-provenance.json", pieces.BuildProvenanceJson),
            new SupportBundleSection("license-summary.json", pieces.LicenseSummaryJson),
            new SupportBundleSection("certificate-summary.json", pieces.CertificateSummaryJson),
            new SupportBundleSection("device-binding-summary.json", pieces.DeviceBindingSummaryJson),
            new SupportBundleSection("connector-summary.json", pieces.ConnectorSummaryJson),
            new SupportBundleSection("printer-summary.json", pieces.PrinterSummaryJson),
            new SupportBundleSection("backup-restore-summary.json", pieces.BackupRestoreSummaryJson),
            new SupportBundleSection("update-summary.json", pieces.UpdateSummaryJson),
            new SupportBundleSection("atk-connectivity.json", pieces.AtkConnectivityJson),
            new SupportBundleSection("runtime-storage-summary.json", pieces.RuntimeStorageSummaryJson),
            new SupportBundleSection("manifest.json", pieces.ManifestJson),
            new SupportBundleSection("redaction-report.json", pieces.RedactionReportJson),
            new SupportBundleSection("meta.json", pieces.MetaJson),
            new SupportBundleSection("prefs-redacted.json", pieces.PrefsJson),
            new SupportBundleSection("ledger-tail.json", pieces.LedgerTailJson),
            new SupportBundleSection("sync-summary.json", pieces.SyncSummaryJson),
            new SupportBundleSection("connector-artifacts.json", pieces.ConnectorArtifactsJson),
            new SupportBundleSection("crash-incident.json", pieces.CrashIncidentJson),
            new SupportBundleSection("support-events.jsonl", pieces.SupportEventsJsonl),
            new SupportBundleSection("operator-context.json", pieces.OperatorContextJson),
            new SupportBundleSection("chain-integrity.txt", pieces.ChainIntegrityTxt),
            new SupportBundleSection("README.txt", pieces.ReadmeTxt),
        };
    }

    public static byte[] BuildZip(SupportBundlePieces pieces)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the archive is disposed; the archive
        // must be disposed first so the central directory is written before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var section in Assemble(pieces))
            {
                // Each entry stream is disposed at the end of its loop pass, before the next entry
                // is created, as Create mode allows only one open entry at a time.
                using var stream = zip.CreateEntry(section.Name, CompressionLevel.Optimal).Open();
                // An unset piece is an empty array, so its entry is still written with zero length
                // and the entry list stays fixed.
                stream.Write(section.Content, 0, section.Content.Length);
            }
        }
        return ms.ToArray();
    }

    public static readonly string[] DefaultEntryNames =
    {
        "diagnostic-summary.json", "health-checks.json", "build-provenance.json", "license-summary.json",
        "certificate-summary.json", "device-binding-summary.json", "connector-summary.json",
        "printer-summary.json", "backup-restore-summary.json", "update-summary.json",
        "atk-connectivity.json", "runtime-storage-summary.json", "manifest.json",
        "redaction-report.json", "meta.json", "prefs-redacted.json", "ledger-tail.json",
        "sync-summary.json", "connector-artifacts.json", "crash-incident.json",
        "support-events.jsonl", "operator-context.json", "chain-integrity.txt", "README.txt",
    };

    /// <summary>
    /// Names that must never appear in a bundle; none of them is in the assembled list.
    /// </summary>
    public static readonly string[] ForbiddenEntryNames =
    {
        "ledger.json", "ledger.csv",                                  // legacy full-dataset exports
    };
}

/// <summary>Redaction policy for arbitrary key/value data (prefs snapshot).</summary>
public static class SupportBundleManifest
{
    /// <summary>
    /// Keys known to be safe to share. Anything else is excluded.
    /// </summary>
    public static bool IsSafe(string key) =>
        Array.Exists(SafeKeys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matched without regard to case; any key not listed is left out, even one missing from
    /// ForbiddenKeys.
    /// </summary>
    public static readonly string[] SafeKeys =
    {
        "atk.environment",
        "app_language", "app_theme", "selected_printer",
        "notifications_enabled", "coupon_font_family",
        "fiscal_business_name", "fiscal_business_id", "fiscal_pos_id",
        "fiscal_branch_id", "fiscal_unit_name", "fiscal_fiscalization_number",
        "erp_integration_operator",
    };

    /// <summary>Known-sensitive keys that must never be exported.</summary>
    public static readonly string[] ForbiddenKeys =
    {
        "fiscal_application_id", "fiscal_certificate", "fiscal_pem_key", "fiscal_private_key",
        "pos.api_token", "atk.spki_pins",                             // credentials
        "saved_username", "remember_me",                              // session
        "recent_file_processing_activity",                            // file activity
        "receipt_files_path", "connector.files.root",                 // local paths
    };
}

/// <summary>
/// Structured, redacted support/evidence bundle models (PRD 5.21.2.40.13).
/// These describe the SAFE, shareable content only; the private signing key,
/// certificate/profile material, plaintext passwords, connector tokens,
/// licence tokens, absolute paths and the full database are never modelled
/// here and therefore never serialised.
/// </summary>
public sealed record SupportBundleIdentity(
    string GeneratedAtUtc, string AppVersion, string AppBuild, string Platform,
    string BuildHash, string BusinessNui, string BranchId, string PosId,
    string Environment);

public sealed class SupportBundleRedactionFlags
{
    [JsonPropertyName("containsPrivateKey")] public bool ContainsPrivateKey { get; init; }
    [JsonPropertyName("containsSqlCipherKey")] public bool ContainsSqlCipherKey { get; init; }
    [JsonPropertyName("containsPasswords")] public bool ContainsPasswords { get; init; }
    [JsonPropertyName("containsConnectorToken")] public bool ContainsConnectorToken { get; init; }
    [JsonPropertyName("containsFullDatabase")] public bool ContainsFullDatabase { get; init; }
}

/// <summary>
/// <c>manifest.json</c>: portable bundle identity plus a redaction summary.
/// </summary>
public sealed class SupportBundleManifestModel
{
    /// <summary>
    /// Kept equal to SupportBundleReport.BundleFormat; change both together.
    /// </summary>
    [JsonPropertyName("bundleFormat")] public string BundleFormat { get; init; } = "mimenia-support-bundle-v2";
    [JsonPropertyName("generatedAtUtc")] public string GeneratedAtUtc { get; init; } = string.Empty;
    [JsonPropertyName("app")] public string App { get; init; } = "MimeNia";
    [JsonPropertyName("platform")] public string Platform { get; init; } = string.Empty;
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = string.Empty;
    [JsonPropertyName("appBuild")] public string AppBuild { get; init; } = string.Empty;
    [JsonPropertyName("buildHash")] public string BuildHash { get; init; } = "unknown";
    /// <summary>Business NUI, for correlation between the bundle and its receipts.</summary>
    [JsonPropertyName("businessNui")] public string BusinessNui { get; init; } = string.Empty;
    [JsonPropertyName("branchId")] public string BranchId { get; init; } = string.Empty;
    [JsonPropertyName("posId")] public string PosId { get; init; } = string.Empty;
    [JsonPropertyName("environment")] public string Environment { get; init; } = string.Empty;
    [JsonPropertyName("redaction")] public SupportBundleRedactionFlags Redaction { get; init; } = new();
}

/// <summary>
/// What the bundle deliberately did and did not contain. The field names are
/// the <c>redaction-report.json</c> contract, emitted as stable state
/// strings rather than booleans.
/// </summary>
public sealed class SupportBundleRedactionReport
{
    [JsonPropertyName("privateKey")] public string PrivateKey { get; init; } = "excluded";
    [JsonPropertyName("certificatePrivateMaterial")] public string CertificatePrivateMaterial { get; init; } = "excluded";
    [JsonPropertyName("connectorApiToken")] public string ConnectorApiToken { get; init; } = "redacted";
    [JsonPropertyName("licenseToken")] public string LicenseToken { get; init; } = "excluded";
    [JsonPropertyName("absolutePaths")] public string AbsolutePaths { get; init; } = "redacted";
    [JsonPropertyName("database")] public string Database { get; init; } = "excluded";
    [JsonPropertyName("preferences")] public string Preferences { get; init; } = "allowlist-only";
    [JsonPropertyName("fiscalLedger")] public string FiscalLedger { get; init; } = "bounded-tail-only";
    /// <summary>Transaction number, NUIKF and ATK transaction id are present
    /// in ledger-tail.json so a customer can correlate a bundle with its own
    /// documents.</summary>
    [JsonPropertyName("fiscalIdentifiers")] public string FiscalIdentifiers { get; init; } = "present-in-ledger-tail: transactionNumber, nuikf, atkTransactionId";
    /// <summary>Business identity is present by design.</summary>
    [JsonPropertyName("businessIdentity")] public string BusinessIdentity { get; init; } = "present";
}

public static class SupportBundleReport
{
    public const string BundleFormat = "mimenia-support-bundle-v2";

    public static SupportBundleManifestModel BuildManifest(SupportBundleIdentity id)
    {
        if (id == null) throw new ArgumentNullException(nameof(id));
        return new SupportBundleManifestModel
        {
            GeneratedAtUtc = id.GeneratedAtUtc,
            Platform = id.Platform,
            AppVersion = id.AppVersion,
            AppBuild = id.AppBuild,
            BuildHash = string.IsNullOrWhiteSpace(id.BuildHash) ? "unknown" : id.BuildHash,
            BusinessNui = id.BusinessNui,
            BranchId = id.BranchId,
            PosId = id.PosId,
            Environment = id.Environment,
        };
    }

    /// <summary>
    /// Every field keeps its default state string; the report is fixed for all bundles.
    /// </summary>
    public static SupportBundleRedactionReport BuildRedactionReport() => new();
}
public static class SupportCrashLogParser
{
    /// <summary>
    /// Size limit in bytes for the crash log tail, 256 KiB.
    /// </summary>
    public const int MaxTailBytes = 262_144;
    /// <summary>Bundle cap on distinct incidents (PRD 5.21.2.40.13).</summary>
    public const int MaxIncidents = 5;
    /// <summary>Scan cap so a log full of headers cannot stall bundle generation.</summary>
    public const int MaxScan = 200;

    /// <summary>
    /// A header line is "====", a date-time with a space or T separator, a bracketed source of 1 to
    /// 60 characters, and "===="; Multiline lets it match anywhere in the log.
    /// </summary>
    private static readonly Regex Header = new(
        @"^====\s*(?<ts>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2})\s*\[(?<src>[^\]]{1,60})\]\s*====\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Only names ending in "Exception" match, so lines that name other error types are not picked
    /// up as the exception type.
    /// </summary>
    private static readonly Regex TypeAndMessage = new(
        @"^(?<type>[A-Za-z_][A-Za-z0-9_.`+]*Exception)\s*:\s*(?<msg>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Parses the tail: scans at most <see cref="MaxScan"/> headers from the
    /// end, merging repeats by fingerprint (occurrenceCount, firstOccurredAt,
    /// occurredAt=last), until <see cref="MaxIncidents"/> distinct incidents
    /// exist. Truncation is reported, never hidden. The legacy log carries
    /// no offsets, so its timestamps ship with <c>timeBasis: local-no-offset</c>.
    /// </summary>
    public static SupportCrashReport Parse(string? text, string? appVersion = null, string? appBuild = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return new SupportCrashReport();
        var headers = Header.Matches(text);
        if (headers.Count == 0) return new SupportCrashReport();

        var byFingerprint = new Dictionary<string, SupportCrashIncident>(StringComparer.Ordinal);
        var order = new List<string>();
        var scanned = 0;
        var truncated = false;
        // Walks headers newest first, so the first MaxIncidents distinct fingerprints kept are the
        // most recent ones and order lists them newest first.
        for (var i = headers.Count - 1; i >= 0; i--)
        {
            // The scan cap is checked before a header is counted, so at most MaxScan bodies are
            // built; reaching it with headers left marks the report truncated even if fewer than
            // MaxIncidents were found.
            if (scanned >= MaxScan) { truncated = true; break; }
            var header = headers[i];
            var bodyStart = header.Index + header.Length;
            // A body runs from the end of its header to the start of the next header, or to the
            // end of the text for the last one.
            var bodyEnd = i + 1 < headers.Count ? headers[i + 1].Index : text.Length;
            // Two headers with nothing between them give an empty body; it is skipped without
            // counting towards the scan cap.
            if (bodyEnd <= bodyStart) continue;
            scanned++;
            var incident = Build(header, text[bodyStart..bodyEnd], appVersion, appBuild);
            // An incident without a fingerprint gets a key unique to this parse, so unkeyed
            // incidents are never merged with each other; each still takes one of the MaxIncidents
            // slots.
            var key = incident.Fingerprint ?? "~unkeyed:" + order.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A repeat of a known fingerprint is always merged, even after the incident cap is
            // reached, so counts stay complete for the incidents kept.
            if (byFingerprint.TryGetValue(key, out var seen))
                byFingerprint[key] = Merge(seen, incident);      // merge, do not drop
            else if (byFingerprint.Count >= MaxIncidents)
                truncated = true;                                // bounded; never hidden
            else
            {
                byFingerprint[key] = incident;
                order.Add(key);
            }
        }
        // Incidents come out in first-seen order of the reverse scan, not sorted by any timestamp.
        var incidents = order.Select(k => byFingerprint[k]).ToList();
        return new SupportCrashReport { Incidents = incidents, Truncated = truncated };
    }

    /// <summary>
    /// The later of two normalised stamps by ordinal comparison; the fixed
    /// <c>yyyy-MM-dd'T'HH:mm:ss</c> layout sorts chronologically.
    /// </summary>
    private static string? Later(string? a, string? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        // Ordinal order equals time order only because both stamps use the same fixed layout from
        // NormaliseTimestamp.
        return string.CompareOrdinal(a, b) < 0 ? b : a;
    }

    private static string? Earlier(string? a, string? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        return string.CompareOrdinal(a, b) > 0 ? b : a;
    }

    /// <summary>
    /// Merges a repeat into the incident already seen: newest
    /// <c>occurredAt</c>, oldest <c>firstOccurredAt</c>, summed count.
    /// </summary>
    private static SupportCrashIncident Merge(SupportCrashIncident seen, SupportCrashIncident repeat) => new()
    {
        OccurredAt = Later(seen.OccurredAt, repeat.OccurredAt),
        FirstOccurredAt = Earlier(seen.FirstOccurredAt, repeat.FirstOccurredAt),
        TimeBasis = seen.TimeBasis, Source = seen.Source,
        ExceptionType = seen.ExceptionType, Message = seen.Message, Frames = seen.Frames,
        InnerTypes = seen.InnerTypes, Fingerprint = seen.Fingerprint, AppVersion = seen.AppVersion,
        AppBuild = seen.AppBuild, Origin = seen.Origin,
        OccurrenceCount = seen.OccurrenceCount + repeat.OccurrenceCount,
    };

    private static SupportCrashIncident Build(
        System.Text.RegularExpressions.Match header, string body, string? appVersion, string? appBuild)
    {
        string? exceptionType = null;
        var message = "";
        var inner = new List<string>();
        // Lines are split on LF only; Trim removes a trailing CR, so CRLF logs parse the same.
        foreach (var line in body.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0) continue;
            // A line starting with "--->" is an inner exception; it is never taken as the outer
            // type even when no outer type has been seen yet.
            var innerLine = t.StartsWith("--->", StringComparison.Ordinal);
            if (innerLine) t = t[4..].Trim();
            var match = TypeAndMessage.Match(t);
            if (!match.Success) continue;
            // The first non-inner line matching the exception pattern supplies the type and
            // message; every later match, outer or inner, is recorded as an inner type.
            if (exceptionType is null && !innerLine)
            {
                exceptionType = match.Groups["type"].Value;
                message = match.Groups["msg"].Value;
            }
            else if (inner.Count < 5)
            {
                inner.Add(match.Groups["type"].Value);
            }
        }
        // Frames feed both the stored frames and the fingerprint, so the fingerprint depends on
        // the exception type and at most 24 frames as returned by the redactor.
        var frames = SupportEvidenceRedactor.Frames(body, 24);
        return new SupportCrashIncident
        {
            OccurredAt = NormaliseTimestamp(header.Groups["ts"].Value),
            FirstOccurredAt = NormaliseTimestamp(header.Groups["ts"].Value),
            TimeBasis = "local-no-offset",
            OccurrenceCount = 1,
            Source = SupportEvidenceRedactor.Message(header.Groups["src"].Value, 60),
            ExceptionType = exceptionType,
            Message = SupportEvidenceRedactor.Message(message, 300),
            Frames = frames,
            InnerTypes = inner,
            Fingerprint = SupportEvidenceRedactor.Fingerprint(exceptionType, frames),
            AppVersion = appVersion,
            AppBuild = appBuild,
            Origin = "legacy-log",
        };
    }

    /// <summary>
    /// An unparseable stamp becomes null rather than raw text; Later and Earlier treat null as
    /// absent, so a merged incident keeps any real stamp. For example "2024-03-01 14:05:09" becomes
    /// "2024-03-01T14:05:09"; no offset is added.
    /// </summary>
    private static string? NormaliseTimestamp(string raw) =>
        DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
