/*
 * Forwards each directory property to ProfilePaths on every read, exposing them through the
 * IDataProfilePaths interface.
 */
namespace CalneRel.Services;

public sealed class DataProfilePaths : Interfaces.IDataProfilePaths
{
    public string ProfileRoot => ProfilePaths.ProfileRoot;
    public string DataDirectory => ProfilePaths.DataDirectory;
    public string SettingsDirectory => ProfilePaths.SettingsDirectory;
}
