namespace CalneRel.Core.Export;

/// <summary>The name an export is written under in whatever folder receives it.</summary>
public static class ExportLocationPolicy
{
    /// <summary>Characters Windows refuses in a file name; the slashes would also leave the folder.</summary>
    private const string InvalidChars = "<>:\"/\\|?*";

    /// <summary>
    /// One file name for the destination folder: refused and control characters become '_', outer
    /// spaces and trailing dots go; a name with nothing left becomes "export" (so "." and ".."
    /// never name a folder).
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        var chars = (fileName ?? "").Select(c => c < ' ' || InvalidChars.Contains(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim().TrimEnd('.', ' ');
        return name.Length == 0 ? "export" : name;
    }
}
