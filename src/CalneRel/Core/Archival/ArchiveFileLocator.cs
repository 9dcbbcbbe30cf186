/*
 * Finds an archive file whose stored path no longer exists by looking for the same file name
 * inside the current archive directory. When the path is blank, cannot be parsed, or no relocated
 * file exists, the trimmed stored path is returned unchanged.
 */
namespace CalneRel.Core.Archival;

public static class ArchiveFileLocator
{
    /// <summary>
    /// The exists predicate defaults to File.Exists and, when given, replaces every existence
    /// check. Example: "D:\old\a.zip" is missing and the directory is "E:\arch", so the result is
    /// "E:\arch\a.zip" if that file exists.
    /// </summary>
    public static string Resolve(string? storedPath, string? archiveDirectory, Func<string, bool>? exists = null) {
        var fileExists = exists ?? File.Exists;
        var stored = (storedPath ?? string.Empty).Trim();
        if (stored.Length == 0) return stored;
        if (fileExists(stored)) return stored;

        string fileName;
        try { fileName = Path.GetFileName(stored); }
        catch (ArgumentException) { return stored; }
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrWhiteSpace(archiveDirectory)) return stored;

        var relocated = Path.Combine(archiveDirectory, fileName);
        if (!fileExists(relocated)) return stored;
        return relocated;
    }
}
