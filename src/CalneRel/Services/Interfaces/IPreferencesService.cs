namespace CalneRel.Services.Interfaces;

/// <summary>
/// Typed per-profile preferences (string, bool, int and the other types ProfilePreferences keeps).
/// A missing or unparsable value reads as the default.
/// </summary>
public interface IPreferencesService
{
    Task<T> GetAsync<T>(string key, T defaultValue);
    Task SetAsync<T>(string key, T value);
}
