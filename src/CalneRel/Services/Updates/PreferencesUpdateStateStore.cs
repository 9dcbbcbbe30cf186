using CalneRel.Core.Updates;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Updates;

/// <summary>
/// <see cref="IPreferencesService"/>-backed update state store for the
/// app graph, so app-graph consumers reach the gate's records as real
/// collaborators instead of a null default. Store failures propagate to
/// the caller.
/// </summary>
public sealed class PreferencesUpdateStateStore : IUpdateStateStore
{
    private readonly IPreferencesService _prefs;
    public PreferencesUpdateStateStore(IPreferencesService prefs)
    {
        _prefs = prefs;
    }

    /// <summary>
    /// Both methods pass straight through to preferences, with no caching and no catching, so one
    /// key means the same record everywhere.
    /// </summary>
    public Task<string> GetAsync(string key, string defaultValue) => _prefs.GetAsync(key, defaultValue);
    public Task SetAsync(string key, string value) => _prefs.SetAsync(key, value);
}
