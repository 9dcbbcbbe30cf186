using System.Reflection;

namespace CalneRel.Services;

/// <summary>
/// Single place to read the running app version for display and for comparing a
/// log-upload manifest's claimed version against this build. Reads
/// <see cref="AssemblyInformationalVersionAttribute"/> and normalizes it to the
/// <c>major.minor.build</c> shape, stripping any SemVer build-metadata suffix.
/// </summary>
public static class AppVersionDisplay
{
    /// <summary>
    /// Version string for UI display, formatted as <c>major.minor.build</c>, or
    /// empty if it cannot be read (caller supplies its own "unknown" fallback).
    /// </summary>
    public static string Current() => Format(AssemblyVersionString());

    /// <summary>
    /// Raw assembly version (not normalized), or empty if it cannot be read.
    /// </summary>
    public static string AssemblyVersionString()
    {
        try
        {
            var asm = typeof(AppVersionDisplay).Assembly;

            // InformationalVersion is the csproj <Version>, possibly with a
            // SemVer build-metadata suffix ("+sha").
            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Informational version is preferred; file version and then assembly version are
            // fallbacks only when the earlier one is missing or blank.
            if (!string.IsNullOrWhiteSpace(informational))
                return informational;

            var fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrWhiteSpace(fileVersion))
                return fileVersion;

            // Last resort.
            return asm.GetName().Version?.ToString() ?? string.Empty;
        }
        catch
        {
            // Any reflection failure yields empty, leaving the "unknown" wording to the caller.
            return string.Empty;
        }
    }

    /// <summary>
    /// Normalizes any version string to the <c>major.minor.build</c> UI format:
    /// strips a SemVer <c>+metadata</c> suffix and a 4-component (.NET <c>Version.ToString()</c>)
    /// tail, returning exactly what <see cref="Current"/> displays. A string that is
    /// not a comparable version is returned trimmed but otherwise unchanged.
    /// </summary>
    public static string Format(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return string.Empty;
        var v = version.Trim();

        // Everything after '+' is build metadata, so "1.2.3+abc" compares as "1.2.3".
        var plus = v.IndexOf('+');
        if (plus >= 0)
            v = v[..plus];

        if (Version.TryParse(v, out var parsed) && parsed.Build >= 0 && parsed.Revision <= 0)
            return $"{parsed.Major}.{parsed.Minor}.{parsed.Build}";

        return v;
    }

    /// <summary>
    /// True when the manifest's version is the same build as the given build
    /// version. Both sides are normalized via <see cref="Format"/> so benign
    /// formatting (a "+metadata" suffix or a trailing zero revision) doesn't
    /// cause a mismatch.
    /// </summary>
    public static bool ManifestVersionMatchesBuild(string manifestVersion, string buildVersion)
    {
        var manifest = Format(manifestVersion);
        var build = Format(buildVersion);
        // An empty or unreadable manifest version never matches, even when the build version is
        // also empty.
        return manifest.Length > 0
            && string.Equals(manifest, build, StringComparison.Ordinal);
    }
}
