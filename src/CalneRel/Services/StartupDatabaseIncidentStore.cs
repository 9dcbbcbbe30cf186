/*
 * Saves one JSON record of a startup failure in the settings directory, replacing any earlier
 * record, and lets later code read or delete it. Record builds the record from the exception and
 * the failure kind, writes it to a temporary file, then moves that file over the target. Write,
 * read and delete all lock the same Gate. Each one swallows its own failures, so callers never
 * receive an exception from this class.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneRel.Core.Startup;

namespace CalneRel.Services;

/// <summary>Local, metadata-only startup incident evidence. Never includes raw exception text.</summary>
internal static class StartupDatabaseIncidentStore
{
    private static readonly object Gate = new();
    private static string PathName => Path.Combine(ProfilePaths.SettingsDirectory, "startup-db-incident.json");

    public static void Record(string stage, Exception exception) =>
        Record(stage, exception, StartupFailureKind.DatabaseUnreadable);

    public static void Record(string stage, Exception exception, StartupFailureKind kind)
    {
        try
        {
            // Each exception in the chain becomes "FullName:HResult:Message", with HResult shown
            // as eight hex digits (1 prints as 00000001), and the parts are joined with '|'.
            string exceptionChain = string.Join('|', EnumerateExceptionChain(exception).Select(item =>
                $"{item.GetType().FullName}:{item.HResult:X8}:{item.Message}"));
            // Raw messages only feed this hash; the stored Message goes through Sanitize. The same
            // chain always gives the same hex digest.
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exceptionChain)));
            string json = JsonSerializer.Serialize(new StartupDatabaseIncident(
                stage,
                exception.GetType().Name,
                fingerprint,
                DateTime.UtcNow.ToString("O"),
                StartupFailureClassifier.ReasonCode(kind),
                StartupFailureClassifier.Sanitize(exception.Message),
                StartupFailureClassifier.OffersRestore(kind)), new JsonSerializerOptions { WriteIndented = true });
            lock (Gate)
            {
                Directory.CreateDirectory(ProfilePaths.SettingsDirectory);
                // Replacing the target through a move means an interrupted write leaves a stray
                // .tmp file rather than a half-written incident file.
                string temporaryPath = PathName + ".tmp";
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                File.Move(temporaryPath, PathName, true);
            }
        }
        catch
        {
            // Incident capture must never recursively break startup.
        }
    }

    public static StartupDatabaseIncident? TryRead()
    {
        try
        {
            lock (Gate)
            {
                // A missing file returns null, and a read or parse failure reaches the catch and
                // also returns null.
                return File.Exists(PathName)
                    ? JsonSerializer.Deserialize<StartupDatabaseIncident>(File.ReadAllText(PathName))
                    : null;
            }
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                if (File.Exists(PathName))
                    File.Delete(PathName);
            }
        }
        catch
        {
            // Stale incident cleanup must not block a healthy open.
        }
    }

    private static IEnumerable<Exception> EnumerateExceptionChain(Exception exception)
    {
        Exception? current = exception;
        while (current != null)
        {
            yield return current;
            current = current.InnerException;
        }
    }
}

/// <summary>
/// The last three parameters have defaults, so stored JSON that lacks them still deserializes, with
/// those defaults filled in.
/// </summary>
internal sealed record StartupDatabaseIncident(
    string Stage,
    string ExceptionType,
    string ErrorFingerprint,
    string RecordedAtUtc,
    string ReasonCode = "",
    string Message = "",
    bool OffersRestore = false);
