/*
 * Stores typed settings through ProfilePreferences, choosing the overload by the runtime type of
 * the value or default. Both methods finish synchronously and return already completed tasks.
 */
using System.Globalization;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// IPreferencesService over ProfilePreferences, which picks the profile file or the platform store.
/// </summary>
public sealed class PreferencesService : IPreferencesService
{
    public Task<T> GetAsync<T>(string key, T defaultValue)
    {
        // The default's runtime type picks the overload, so bool, int, long, double and DateTime
        // keep their type; anything else, a null default included, is read as a string.
        object? value = defaultValue switch
        {
            bool b => ProfilePreferences.Get(key, b),
            int i => ProfilePreferences.Get(key, i),
            long l => ProfilePreferences.Get(key, l),
            double d => ProfilePreferences.Get(key, d),
            DateTime t => ProfilePreferences.Get(key, t),
            _ => ProfilePreferences.Get(key, (string)(object)defaultValue!),
        };
        return Task.FromResult((T)value!);
    }

    public Task SetAsync<T>(string key, T value)
    {
        switch (value)
        {
            case bool b: ProfilePreferences.Set(key, b); break;
            case int i: ProfilePreferences.Set(key, i); break;
            case long l: ProfilePreferences.Set(key, l); break;
            case double d: ProfilePreferences.Set(key, d); break;
            case DateTime t: ProfilePreferences.Set(key, t); break;
            // Other types are written as invariant-culture text, so a decimal 1.5 is stored as
            // "1.5" whatever the UI culture.
            default: ProfilePreferences.Set(key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty); break;
        }
        return Task.CompletedTask;
    }
}
