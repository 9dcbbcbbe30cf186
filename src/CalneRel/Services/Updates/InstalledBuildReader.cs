using System;
using System.Reflection;
using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Reads the installed MimeNia build: its display version, the build number
/// stamped into the assembly metadata, and the platform name.
/// </summary>
public static class InstalledBuildReader
{
    public const string BuildNumberMetadataKey = "TelradorApplicationVersion";

    public static InstalledBuild Current()
        => Current(typeof(InstalledBuildReader).Assembly);

    public static InstalledBuild Current(Assembly assembly)
    {
        var display = AppVersionDisplay.Current();
        Version? version = null;
        // Version stays null when the display text is blank or not a dotted numeric version.
        if (!string.IsNullOrWhiteSpace(display) && Version.TryParse(display, out var parsed)) version = parsed;

        return new InstalledBuild
        {
            Version = version,
            VersionDisplay = display,
            BuildNumber = ReadBuildNumber(assembly),
            Platform = PlatformName(),
        };
    }

    /// <summary>The positive build number from the assembly metadata,
    /// or null when the assembly carries none.</summary>
    public static long? ReadBuildNumber(Assembly assembly)
    {
        try
        {
            // Only the first metadata entry with the key counts; a later duplicate is never
            // examined.
            foreach (var metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (!string.Equals(metadata.Key, BuildNumberMetadataKey, StringComparison.Ordinal))
                    continue;
                // Zero, negative, blank or non-numeric values give null, not a number.
                if (long.TryParse(metadata.Value?.Trim(), out var number) && number > 0)
                    return number;
                return null;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>Windows-only platform identity.</summary>
    public static string PlatformName() => "windows";
}
