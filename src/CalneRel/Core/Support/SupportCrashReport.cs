using System.Security.Cryptography;

namespace CalneRel.Core.Support;
/// <summary>
/// Structured crash incident parsed from the local crash log: no business
/// identity, no raw stack, no invented crash reason.
/// </summary>
public sealed class SupportCrashIncident
{
    public string? OccurredAt { get; init; }
    /// <summary>
    /// Stays equal to OccurredAt only while OccurrenceCount is 1; a merge keeps the oldest here and
    /// the newest in OccurredAt.
    /// </summary>
    public string? FirstOccurredAt { get; init; }      // equal to occurredAt when one occurrence
    /// <summary>Legacy wall-clock text is <c>local-no-offset</c>.</summary>
    public string? TimeBasis { get; init; }
    /// <summary>
    /// A merge adds both counts, so the total counts every scanned header merged into this
    /// incident.
    /// </summary>
    public int OccurrenceCount { get; init; } = 1;     // 1 until another occurrence merges in
    public string? Source { get; init; }
    public string? ExceptionType { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<string> Frames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InnerTypes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null when the redactor gives no fingerprint; the parser then never merges this incident with
    /// another.
    /// </summary>
    public string? Fingerprint { get; init; }
    /// <summary>The app version and build that produced the incident.</summary>
    public string? AppVersion { get; init; }
    public string? AppBuild { get; init; }
    /// <summary>Where the incident came from, e.g. "legacy-log".</summary>
    public string? Origin { get; init; }
    /// <summary>
    /// The crash log parser never sets this, so its incidents always carry false.
    /// </summary>
    public bool DefinitiveNameResolution { get; init; }
}

public sealed class SupportCrashReport
{
    /// <summary>
    /// Never null; an empty, blank or headerless log gives an empty list with Truncated false.
    /// </summary>
    public IReadOnlyList<SupportCrashIncident> Incidents { get; init; } = Array.Empty<SupportCrashIncident>();
    /// <summary>True when the scan cap or the five-incident cap cut older evidence.</summary>
    public bool Truncated { get; init; }
}
