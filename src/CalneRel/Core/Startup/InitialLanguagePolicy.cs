namespace CalneRel.Core.Startup;

/// <summary>
/// Which language should a first run of this installation start in, and why.
/// </summary>
public readonly record struct InitialLanguageDecision(string Language, bool AdoptedFromInstaller);

/// <summary>
/// The rule that carries an installer's language choice into the application — a pure function, so
/// every decision the first run can reach is a unit test rather than a modal arguing with an operator.
/// </summary>
/// <remarks>
/// The installer window and this application are separate processes. The marker file is the channel
/// both processes share, so the installer's language choice rides in that file.
/// </remarks>
public static class InitialLanguagePolicy
{
    public const string MarkerFileName = "initial-language.txt";

    public const string PreferenceKey = "app_language";

    /// <summary>What a first run uses when nothing earlier took a different view.</summary>
    public const string DefaultLanguage = "Albanian";

    /// <summary>
    /// Case-insensitive, so "ENGLISH" and "english" both map to "English".
    /// </summary>
    private static readonly Dictionary<string, string> ByInstallerName =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["albanian"] = "Albanian",
            ["english"] = "English",
            ["serbian"] = "Serbian"
        };

    /// <summary>
    /// The application's own name for a language the installer may also have offered, or <c>null</c>
    /// when the file does not ask for one this application supports.
    /// </summary>
    public static string? MapInstallerLanguage(string? installerLanguage)
    {
        var key = Normalise(installerLanguage);
        return key.Length > 0 && ByInstallerName.TryGetValue(key, out var language)
            ? language
            : null;
    }

    /// <summary>
    /// An operator's saved choice always wins — this information exists only to cover the very first
    /// run, where there is no saved choice at all.
    /// </summary>
    public static InitialLanguageDecision Resolve(string? existingPreference, string? markerContent)
    {
        // A saved preference is returned as it stands after trimming, without checking it against
        // the supported languages.
        if (!string.IsNullOrWhiteSpace(existingPreference))
            return new InitialLanguageDecision(existingPreference.Trim(), AdoptedFromInstaller: false);

        // An absent or unreadable name is the ordinary case and must fall back silently, not become a
        // first-run error.
        var installerLanguage = MapInstallerLanguage(markerContent);
        // Any unsupported or empty marker gives the default with AdoptedFromInstaller false.
        return installerLanguage is null
            ? new InitialLanguageDecision(DefaultLanguage, false)
            : new InitialLanguageDecision(installerLanguage, true);
    }

    // A UTF-8 BOM is how PowerShell's Out-File labels its output, so the file can arrive with it still
    // attached; a zero-width space costs nothing to strip alongside it.
    private static string Normalise(string? value)
        => value?.Trim('\uFEFF', '\u200B').Trim() ?? string.Empty;
}
