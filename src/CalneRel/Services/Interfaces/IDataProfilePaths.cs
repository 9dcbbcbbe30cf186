namespace CalneRel.Services.Interfaces;

/// <summary>Resolves on-disk directories for the active data profile (supports multiple isolated DBs).</summary>
public interface IDataProfilePaths
{
    /// <summary>
    /// These paths belong to the active profile. A value read before a profile switch may point at
    /// another profile's directories.
    /// </summary>
    string ProfileRoot { get; }
    string DataDirectory { get; }
    string SettingsDirectory { get; }
}
