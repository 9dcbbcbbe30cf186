/*
 * Holds a Sales-agent consent snapshot and converts it to and from a flat string dictionary.
 * ToValues always writes the enabled flag, the package and the schema version, and adds the
 * approval time and operator fields only when they are set. FromValues reads that shape back. Any
 * missing or unparseable entry takes its default, so a partial or empty dictionary still yields a
 * usable record.
 */
using System.Globalization;

namespace CalneRel.Core.Ipc;

/// <summary>
/// Local Sales-agent consent snapshot, converted to and from string key/value pairs.
/// </summary>
public sealed record SalesAgentConsent
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Enabled alone does not admit a caller; the authorization gate also requires ApprovedPackage
    /// to equal the configured package ordinally.
    /// </summary>
    public bool Enabled { get; init; }
    /// <summary>Exact approved Sales sender package; empty when no caller has been approved yet.</summary>
    public string ApprovedPackage { get; init; } = "";
    public DateTime? ApprovedAtUtc { get; init; }
    public string? ApprovedByOperatorId { get; init; }
    public string? ApprovedByOperatorName { get; init; }
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Shared default instance: not enabled, empty package, current schema version.
    /// </summary>
    public static SalesAgentConsent Disabled { get; } = new();

    private const string KeyEnabled = "enabled";
    private const string KeyApprovedPackage = "approvedPackage";
    private const string KeyApprovedAtUtc = "approvedAtUtc";
    private const string KeyOperatorId = "approvedByOperatorId";
    private const string KeyOperatorName = "approvedByOperatorName";
    private const string KeySchemaVersion = "schemaVersion";

    public IReadOnlyDictionary<string, string> ToValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [KeyEnabled] = Enabled ? "true" : "false",
            [KeyApprovedPackage] = ApprovedPackage ?? "",
            [KeySchemaVersion] = SchemaVersion.ToString(CultureInfo.InvariantCulture),
        };
        if (ApprovedAtUtc is not null)
        {
            // Kind is forced to Utc before formatting so the round-trip string ends in Z; the
            // clock reading is relabeled, not converted.
            values[KeyApprovedAtUtc] =
                DateTime.SpecifyKind(ApprovedAtUtc.Value, DateTimeKind.Utc)
                    .ToString("O", CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrEmpty(ApprovedByOperatorId))
        {
            values[KeyOperatorId] = ApprovedByOperatorId;
        }
        if (!string.IsNullOrEmpty(ApprovedByOperatorName))
        {
            values[KeyOperatorName] = ApprovedByOperatorName;
        }
        return values;
    }

    public static SalesAgentConsent FromValues(IReadOnlyDictionary<string, string>? values)
    {
        // Null or empty input returns the shared Disabled instance instead of a new record.
        if (values is null || values.Count == 0)
        {
            return Disabled;
        }

        DateTime? approvedAt = null;
        // Blank or unparseable text leaves approvedAt null rather than failing the whole read.
        if (values.TryGetValue(KeyApprovedAtUtc, out var rawAt) &&
            !string.IsNullOrWhiteSpace(rawAt) &&
            DateTime.TryParse(
                rawAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedAt))
        {
            approvedAt = DateTime.SpecifyKind(parsedAt, DateTimeKind.Utc);
        }

        var schemaVersion = CurrentSchemaVersion;
        // A missing or non-integer version falls back to CurrentSchemaVersion; any parsed integer,
        // including zero or a negative one, is kept as given.
        if (values.TryGetValue(KeySchemaVersion, out var rawVersion) &&
            int.TryParse(
                rawVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedVersion))
        {
            schemaVersion = parsedVersion;
        }

        // Only "true" in any letter case enables; "1" or "yes" read as false. Empty operator
        // strings become null, mirroring ToValues, which omits them.
        return new SalesAgentConsent
        {
            Enabled = values.TryGetValue(KeyEnabled, out var rawEnabled) &&
                      string.Equals(rawEnabled, "true", StringComparison.OrdinalIgnoreCase),
            ApprovedPackage = values.TryGetValue(KeyApprovedPackage, out var rawPackage) ? rawPackage ?? "" : "",
            ApprovedAtUtc = approvedAt,
            ApprovedByOperatorId =
                values.TryGetValue(KeyOperatorId, out var rawOperatorId) && !string.IsNullOrEmpty(rawOperatorId)
                    ? rawOperatorId
                    : null,
            ApprovedByOperatorName =
                values.TryGetValue(KeyOperatorName, out var rawOperatorName) && !string.IsNullOrEmpty(rawOperatorName)
                    ? rawOperatorName
                    : null,
            SchemaVersion = schemaVersion,
        };
    }
}
