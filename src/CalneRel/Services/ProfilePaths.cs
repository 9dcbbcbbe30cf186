/*
 * Works out where the profile keeps its files: under the local application data folder, in a
 * subfolder named by FiscalProfileNamespace.CurrentSegment. When StressProfile.OverrideDataDir is
 * set, every path becomes that one directory.
 */
using CalneRel.Core;
using CalneRel.Services.Stress;

namespace CalneRel.Services;

public static class ProfilePaths
{
    private static string InstallationRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Ledger", "Contoso TELRADOR");

    public static string ProfileRoot => StressProfile.OverrideDataDir ?? Path.Combine(InstallationRoot, FiscalProfileNamespace.CurrentSegment);

    /// <summary>
    /// On Windows, Data and Settings are separate subfolders of ProfileRoot. On other systems both
    /// are ProfileRoot itself, so they share one directory.
    /// </summary>
    public static string DataDirectory => StressProfile.OverrideDataDir ?? (OperatingSystem.IsWindows() ? Path.Combine(ProfileRoot, "Data") : ProfileRoot);

    public static string SettingsDirectory => StressProfile.OverrideDataDir ?? (OperatingSystem.IsWindows() ? Path.Combine(ProfileRoot, "Settings") : ProfileRoot);

    public static void EnsureDirectories()
    {
        Core.Startup.ProfileStorage.EnsureUsable(DataDirectory);
        Core.Startup.ProfileStorage.EnsureUsable(SettingsDirectory);
    }
}
