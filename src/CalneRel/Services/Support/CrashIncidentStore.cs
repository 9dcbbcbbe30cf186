/*
 * Keeps crash incidents as JSON lines in the settings folder and turns them into the support
 * bundle's crash report. Record and ReadForBundle share one static lock, so within this process an
 * append never overlaps a read of the same file. Reading walks the lines newest first and folds
 * repeats together by fingerprint. It caps the count at the parser's limit, then fills any
 * remaining room with incidents parsed from the tail of the legacy crash log.
 */
#nullable enable
using System.Text;
using System.Text.Json;
using CalneRel.Core.Support;

namespace CalneRel.Services.Support;

/// <summary>
/// Local crash incidents for the support bundle. <see cref="Record"/> keeps each crash as one
/// redacted, structured JSON line (type, message, frames, fingerprint; never the raw exception
/// text); <see cref="ReadForBundle"/> merges those with the legacy crash log's tail, read through
/// <see cref="SupportCrashLogParser"/>, within the bundle's incident cap.
/// </summary>
public static class CrashIncidentStore
{
    private static readonly object Gate = new();
    private static string PathName => Path.Combine(ProfilePaths.SettingsDirectory, "crash-incidents.jsonl");

    public static void Record(string source, Exception? exception, string? appVersion, string? appBuild)
    {
        try
        {
            var type = exception?.GetType().FullName ?? "UnknownException";
            var frames = SupportEvidenceRedactor.Frames(exception?.StackTrace);
            var inner = new List<string>();
            // Only the inner exceptions' type names are kept, stopping after
            // SupportEvidenceRedactor.InnerMax of them.
            for (var e = exception?.InnerException; e != null && inner.Count < SupportEvidenceRedactor.InnerMax; e = e.InnerException)
                inner.Add(e.GetType().FullName ?? "");
            // One timestamp fills both fields, so a single record spans one instant until
            // ReadForBundle merges it with older repeats.
            var now = SupportEvidenceRedactor.Utc(DateTime.UtcNow);
            var line = JsonSerializer.Serialize(new SupportCrashIncident
            {
                OccurredAt = now,
                FirstOccurredAt = now,
                Source = SupportEvidenceRedactor.Message(source, 60),
                ExceptionType = type,
                Message = SupportEvidenceRedactor.Message(exception?.Message),
                Fingerprint = SupportEvidenceRedactor.Fingerprint(type, frames),
                AppVersion = appVersion,
                AppBuild = appBuild,
                Frames = frames,
                InnerTypes = inner,
            });
            lock (Gate)
            {
                Directory.CreateDirectory(ProfilePaths.SettingsDirectory);
                // A trailing newline and a BOM-free encoding keep every record on its own
                // parseable line, the first line of a new file included.
                File.AppendAllText(PathName, line + "\n", new UTF8Encoding(false));
            }
        }
        catch
        {
            // Recording a crash must never raise another one.
        }
    }

    public static SupportCrashReport ReadForBundle(string legacyLogPath, string? appVersion, string? appBuild)
    {
        var structured = new List<SupportCrashIncident>();
        lock (Gate)
        {
            if (File.Exists(PathName))
            {
                foreach (var line in File.ReadLines(PathName))
                {
                    if (line.Length == 0) continue;
                    // Blank and unparseable lines are skipped rather than failing the whole
                    // report.
                    try { if (JsonSerializer.Deserialize<SupportCrashIncident>(line) is { } incident) structured.Add(incident); }
                    catch (JsonException) { }
                }
            }
        }

        // Newest first, repeats merged by fingerprint (count, first and last occurrence).
        var merged = new List<SupportCrashIncident>();
        // Set when a new fingerprint arrives after MaxIncidents are already held; repeats of
        // fingerprints already held still merge.
        var truncated = false;
        // Walking from the end puts the newest record first. With A at t1, B at t2 and A at t3,
        // A(t3) and B are added, then A(t1) merges into the first entry: its message and
        // OccurredAt stay from t3, FirstOccurredAt becomes t1 and the counts are summed.
        for (var i = structured.Count - 1; i >= 0; i--)
        {
            var incident = structured[i];
            var seen = merged.FindIndex(m => m.Fingerprint == incident.Fingerprint);
            if (seen >= 0)
            {
                var s = merged[seen];
                merged[seen] = new SupportCrashIncident
                {
                    OccurredAt = s.OccurredAt, FirstOccurredAt = incident.FirstOccurredAt, Source = s.Source,
                    ExceptionType = s.ExceptionType, Message = s.Message, Fingerprint = s.Fingerprint,
                    OccurrenceCount = s.OccurrenceCount + incident.OccurrenceCount, AppVersion = s.AppVersion,
                    AppBuild = s.AppBuild, Frames = s.Frames, InnerTypes = s.InnerTypes,
                };
            }
            else if (merged.Count >= SupportCrashLogParser.MaxIncidents)
                truncated = true;
            else
                merged.Add(incident);
        }

        // Legacy incidents come after the structured ones and only fill whatever room the cap
        // leaves.
        var legacy = SupportCrashLogParser.Parse(ReadTail(legacyLogPath), appVersion, appBuild);
        foreach (var incident in legacy.Incidents)
        {
            if (merged.Count >= SupportCrashLogParser.MaxIncidents) { truncated = true; break; }
            merged.Add(incident);
        }
        return new SupportCrashReport { Incidents = merged, Truncated = truncated || legacy.Truncated };
    }

    /// <summary>The last <see cref="SupportCrashLogParser.MaxTailBytes"/> of the legacy log, or null.</summary>
    private static string? ReadTail(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reads at most MaxTailBytes from the end, so the cut can fall mid-line or mid-character.
        // FileShare.ReadWrite lets the read proceed while another handle is writing the log.
        var length = Math.Min(stream.Length, SupportCrashLogParser.MaxTailBytes);
        stream.Seek(-length, SeekOrigin.End);
        var buffer = new byte[length];
        stream.ReadExactly(buffer);
        return Encoding.UTF8.GetString(buffer);
    }
}
