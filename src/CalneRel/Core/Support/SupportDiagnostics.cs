/*
 * Declares the view-model shapes for the support diagnostic bundle: per-area input slices, an
 * aggregate that gathers them, and the summary, result and crash-report shapes that come out. The
 * types hold data only, and JsonPropertyName attributes fix the camelCase keys that
 * System.Text.Json writes. Across the slices, a measurement that may be absent is either nullable
 * or a string defaulting to "unknown", so an unmeasured value stays distinguishable from false or
 * zero.
 */
using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>App identity slice of the diagnostic bundle; "unknown" over invented strings.</summary>
public sealed class AppDeviceIdentity
{
    /// <summary>
    /// AppName is the only identity field with a fixed default other than "unknown"; the rest stay
    /// "unknown" until a caller overwrites them.
    /// </summary>
    [JsonPropertyName("appName")] public string AppName { get; set; } = "MimeNia";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "unknown";
    [JsonPropertyName("appBuild")] public string AppBuild { get; set; } = "unknown";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "unknown";
    [JsonPropertyName("osVersion")] public string OsVersion { get; set; } = "unknown";
    [JsonPropertyName("deviceModel")] public string DeviceModel { get; set; } = "unknown";
}

/// <summary>Build provenance slice of the diagnostic bundle.</summary>
public sealed class BuildProvenance
{
    /// <summary>
    /// Repeats AppVersion, AppBuild, Platform and OsVersion from AppDeviceIdentity; nothing in
    /// these types keeps the two copies in step, so each must be set on its own.
    /// </summary>
    [JsonPropertyName("appVersion")]            public string AppVersion { get; set; } = "unknown";
    [JsonPropertyName("appBuild")]              public string AppBuild { get; set; } = "unknown";
    [JsonPropertyName("platform")]              public string Platform { get; set; } = "unknown";
    [JsonPropertyName("osVersion")]             public string OsVersion { get; set; } = "unknown";
    [JsonPropertyName("buildHash")]             public string BuildHash { get; set; } = "unknown";
    [JsonPropertyName("buildTimestampUtc")]     public string BuildTimestampUtc { get; set; } = "unknown";
    [JsonPropertyName("buildChannel")]          public string BuildChannel { get; set; } = "unknown";
    [JsonPropertyName("qaKeysEnabled")]         public string QaKeysEnabled { get; set; } = "unknown"; // tri-state string
    [JsonPropertyName("officialBuild")]         public string OfficialBuild { get; set; } = "unknown"; // tri-state string
    [JsonPropertyName("signingFingerprint")]    public string SigningFingerprint { get; set; } = "unknown";
}

/// <summary>Connector slice of the bundle — counts and metadata only.</summary>
public sealed class ConnectorSummaryModel
{
    /// <summary>
    /// The two root flags are plain bool, so unset means false. The folder counts below are int?
    /// and stay null when not counted, which keeps "not counted" apart from an empty folder.
    /// </summary>
    [JsonPropertyName("fileDropRootConfigured")]    public bool FileDropRootConfigured { get; set; }
    [JsonPropertyName("fileDropRootExists")]        public bool FileDropRootExists { get; set; }
    [JsonPropertyName("inbox")]                     public int? Inbox { get; set; }
    [JsonPropertyName("processing")]                public int? Processing { get; set; }
    [JsonPropertyName("completed")]                 public int? Completed { get; set; }
    [JsonPropertyName("failed")]                    public int? Failed { get; set; }
    [JsonPropertyName("quarantine")]                public int? Quarantine { get; set; }
    [JsonPropertyName("lastProcessedAtUtc")]        public string? LastProcessedAtUtc { get; set; }
    [JsonPropertyName("lastFailedAtUtc")]           public string? LastFailedAtUtc { get; set; }
    [JsonPropertyName("lastQuarantineAtUtc")]       public string? LastQuarantineAtUtc { get; set; }
    /// <summary>
    /// LegacyV0 and HttpServer default to "unknown", while StrictStatus and CatalogPolicyCap are
    /// nullable and serialize as null when unset.
    /// </summary>
    [JsonPropertyName("legacyV0")]                  public string LegacyV0 { get; set; } = "unknown";
    [JsonPropertyName("strictStatus")]              public string? StrictStatus { get; set; }
    [JsonPropertyName("catalogPolicyCap")]          public string? CatalogPolicyCap { get; set; }
    [JsonPropertyName("lanExposed")]                public bool LanExposed { get; set; }
    [JsonPropertyName("tokenConfigured")]           public bool TokenConfigured { get; set; }
    [JsonPropertyName("httpServer")]                public string HttpServer { get; set; } = "unknown";
    /// <summary>
    /// Both lists start empty so producers can append without null checks, and an untouched list
    /// serializes as [].
    /// </summary>
    [JsonPropertyName("warnings")]                  public List<string> Warnings { get; set; } = new();
    [JsonPropertyName("recommendedActions")]        public List<string> RecommendedActions { get; set; } = new();
}

/// <summary>Backup/restore settings slice.</summary>
public sealed class BackupRestoreSummaryModel
{
    [JsonPropertyName("lastBackupAtUtc")]         public string? LastBackupAtUtc { get; set; }
    [JsonPropertyName("lastBackupFailedAtUtc")]   public string? LastBackupFailedAtUtc { get; set; }
    [JsonPropertyName("lastBackupError")]         public string? LastBackupError { get; set; }
    /// <summary>
    /// RestorePending is a tri-state string defaulting to "unknown", whereas RestoreState is
    /// nullable free text; no code here ties the two together.
    /// </summary>
    [JsonPropertyName("restorePending")]          public string RestorePending { get; set; } = "unknown";
    [JsonPropertyName("restoreState")]            public string? RestoreState { get; set; }
    [JsonPropertyName("lastRestoreAtUtc")]        public string? LastRestoreAtUtc { get; set; }
    [JsonPropertyName("warnings")]                public List<string> Warnings { get; set; } = new();
}

/// <summary>Update slice — flags and last-event metadata.</summary>
public sealed class UpdateSummaryModel
{
    /// <summary>
    /// All four flags are non-nullable bool and read false when unset. The installed-version fields
    /// and the channel default to "unknown", while the target and last-event fields default to
    /// null.
    /// </summary>
    [JsonPropertyName("originConfigured")]        public bool OriginConfigured { get; set; }
    [JsonPropertyName("releaseTrustConfigured")]  public bool ReleaseTrustConfigured { get; set; }
    [JsonPropertyName("publisherConfigured")]     public bool PublisherConfigured { get; set; }
    [JsonPropertyName("pendingHandoff")]          public bool PendingHandoff { get; set; }
    [JsonPropertyName("lastEventAtUtc")]          public string? LastEventAtUtc { get; set; }
    [JsonPropertyName("lastStage")]               public string? LastStage { get; set; }
    [JsonPropertyName("lastOutcome")]             public string? LastOutcome { get; set; }
    [JsonPropertyName("lastCode")]                public string? LastCode { get; set; }
    [JsonPropertyName("targetVersion")]           public string? TargetVersion { get; set; }
    [JsonPropertyName("targetBuild")]             public string? TargetBuild { get; set; }
    [JsonPropertyName("installedVersion")]        public string InstalledVersion { get; set; } = "unknown";
    [JsonPropertyName("installedBuild")]          public string InstalledBuild { get; set; } = "unknown";
    [JsonPropertyName("channel")]                 public string Channel { get; set; } = "unknown";
}

/// <summary>Local storage/runtime slice.</summary>
public sealed class RuntimeStorageSummaryModel
{
    [JsonPropertyName("databaseFilePresent")]          public bool DatabaseFilePresent { get; set; }
    [JsonPropertyName("dataDirectoryPresent")]         public bool DataDirectoryPresent { get; set; }
    [JsonPropertyName("settingsDirectoryPresent")]     public bool SettingsDirectoryPresent { get; set; }
    /// <summary>
    /// Byte counts are long? so large disks fit, and an unmeasured size serializes as null rather
    /// than 0.
    /// </summary>
    [JsonPropertyName("availableDiskBytes")]            public long? AvailableDiskBytes { get; set; }
    [JsonPropertyName("crashLogPresent")]               public bool CrashLogPresent { get; set; }
    [JsonPropertyName("crashLogBytes")]                 public long? CrashLogBytes { get; set; }
    [JsonPropertyName("crashLogModifiedAtUtc")]         public string? CrashLogModifiedAtUtc { get; set; }
    /// <summary>
    /// The four startupIncident fields are independent nullables; nothing here requires them to be
    /// set together.
    /// </summary>
    [JsonPropertyName("startupIncidentStage")]          public string? StartupIncidentStage { get; set; }
    [JsonPropertyName("startupIncidentExceptionType")]  public string? StartupIncidentExceptionType { get; set; }
    [JsonPropertyName("startupIncidentFingerprint")]    public string? StartupIncidentFingerprint { get; set; }
    [JsonPropertyName("startupIncidentAtUtc")]          public string? StartupIncidentAtUtc { get; set; }
    /// <summary>
    /// DatabaseInitialized is a string tri-state, unlike the bool presence flags above, so an
    /// unchecked database reports "unknown" instead of false.
    /// </summary>
    [JsonPropertyName("databaseInitialized")]           public string DatabaseInitialized { get; set; } = "unknown";
}

/// <summary>Sync queue counts.</summary>
public sealed class SyncCounts
{
    /// <summary>
    /// Each count is int?, so null means the queue was not counted, while 0 means it was counted
    /// and is empty.
    /// </summary>
    [JsonPropertyName("notSent")]           public int? NotSent { get; set; }
    [JsonPropertyName("sentUnconfirmed")]   public int? SentUnconfirmed { get; set; }
    [JsonPropertyName("rejected")]          public int? Rejected { get; set; }
}

/// <summary>Local audit-ledger health counts.</summary>
public sealed class LedgerHealth
{
    /// <summary>
    /// ChainIntact is bool?, so an unverified chain is null rather than false. ChainBrokenAtSeq is
    /// a separate nullable that no code here ties to ChainIntact.
    /// </summary>
    [JsonPropertyName("chainIntact")]        public bool? ChainIntact { get; set; }
    [JsonPropertyName("chainBrokenAtSeq")]    public long? ChainBrokenAtSeq { get; set; }
    [JsonPropertyName("totalRows")]           public int? TotalRows { get; set; }
}

/// <summary>All inputs the diagnostic summarizer needs, each section a minimal view-model.</summary>
public sealed class SupportDiagnosticInputs
{
    /// <summary>
    /// Every section is pre-constructed, so a summarizer can read nested fields without null checks
    /// even when a caller fills in only some sections. The type carries no JSON attributes.
    /// </summary>
    public BusinessIdentity Business { get; set; } = new();
    public AppDeviceIdentity Device { get; set; } = new();
    public BuildProvenance Build { get; set; } = new();
    public LicenseSummaryModel License { get; set; } = new();
    public CertificateSummaryModel Certificate { get; set; } = new();
    public DeviceBindingSummaryModel DeviceBinding { get; set; } = new();
    public ConnectorSummaryModel Connector { get; set; } = new();
    public PrinterSummaryModel Printer { get; set; } = new();
    public BackupRestoreSummaryModel Backup { get; set; } = new();
    public SyncCounts Sync { get; set; } = new();
    public LedgerHealth Ledger { get; set; } = new();
}

/// <summary>Top-level summary of a diagnostic run.</summary>
public sealed class SupportDiagnosticSummary
{
    /// <summary>
    /// Business and Device have no initializer, unlike the other members of this type, so they are
    /// null until assigned.
    /// </summary>
    [JsonPropertyName("business")]                 public BusinessIdentity Business { get; set; }
    [JsonPropertyName("device")]                   public AppDeviceIdentity Device { get; set; }
    [JsonPropertyName("overallStatus")]             public string OverallStatus { get; set; } = "healthy"; // healthy | warning | error | critical
    [JsonPropertyName("generatedAtUtc")]            public string GeneratedAtUtc { get; set; } = "";
    [JsonPropertyName("topFindings")]               public List<SupportFinding> TopFindings { get; set; } = new();
    /// <summary>
    /// Both flags are plain bools defaulting to false, not tri-state strings like
    /// SafeToIssueNewCoupons.
    /// </summary>
    [JsonPropertyName("requiresAdmin")]             public bool RequiresAdmin { get; set; }
    [JsonPropertyName("requiresPlanetSupport")]     public bool RequiresPlanetSupport { get; set; }
    [JsonPropertyName("safeToIssueNewCoupons")]     public string SafeToIssueNewCoupons { get; set; } = "unknown"; // tri-state (SupportTri)
    [JsonPropertyName("recommendedNextActions")]    public List<string> RecommendedNextActions { get; set; } = new();
}

/// <summary>A diagnostic summary together with its individual checks.</summary>
public sealed class SupportDiagnosticResult
{
    /// <summary>
    /// Summary and Checks carry no JsonPropertyName, so if serialized, their keys follow the C#
    /// names or whatever naming policy the serializer is given.
    /// </summary>
    public SupportDiagnosticSummary Summary { get; set; } = new();
    public List<SupportHealthCheck> Checks { get; set; } = new();
}

/// <summary>One crash-log incident as it lands in the support bundle.</summary>
public sealed class SupportCrashIncident
{
    /// <summary>
    /// Properties are init-only, so an incident is fixed once built. The five default! strings are
    /// null at runtime unless set in the initializer; the ! only silences the nullable warning.
    /// </summary>
    [JsonPropertyName("occurredAt")]         public string OccurredAt { get; init; } = default!;
    [JsonPropertyName("firstOccurredAt")]    public string? FirstOccurredAt { get; init; }
    [JsonPropertyName("source")]             public string Source { get; init; } = default!;
    [JsonPropertyName("exceptionType")]      public string ExceptionType { get; init; } = default!;
    [JsonPropertyName("message")]            public string Message { get; init; } = default!;
    [JsonPropertyName("fingerprint")]        public string Fingerprint { get; init; } = default!;
    /// <summary>
    /// OccurrenceCount starts at 1, a single sighting. FirstOccurredAt sits beside OccurredAt as a
    /// nullable, so a repeated incident can record its first sighting separately.
    /// </summary>
    [JsonPropertyName("occurrenceCount")]    public int OccurrenceCount { get; init; } = 1;
    /// <summary>
    /// TimeBasis and Origin default to "utc" and "structured"; any other label must be supplied by
    /// the producer.
    /// </summary>
    [JsonPropertyName("timeBasis")]          public string TimeBasis { get; init; } = "utc";
    [JsonPropertyName("appVersion")]         public string? AppVersion { get; init; }
    [JsonPropertyName("appBuild")]           public string? AppBuild { get; init; }
    /// <summary>
    /// Frames and InnerTypes start as empty lists. Being init-only, the list reference cannot be
    /// replaced after construction, but its contents can still be changed.
    /// </summary>
    [JsonPropertyName("frames")]             public List<string> Frames { get; init; } = new();
    [JsonPropertyName("innerTypes")]         public List<string> InnerTypes { get; init; } = new();
    [JsonPropertyName("origin")]             public string Origin { get; init; } = "structured";
}

/// <summary>Crash section of the support bundle.</summary>
public sealed class SupportCrashReport
{
    [JsonPropertyName("incidents")]     public List<SupportCrashIncident> Incidents { get; init; } = new();
    /// <summary>
    /// Truncated is kept apart from the incident list, so a consumer learns that incidents were
    /// dropped only from this flag, not from the list's length.
    /// </summary>
    [JsonPropertyName("truncated")]      public bool Truncated { get; init; }
}
