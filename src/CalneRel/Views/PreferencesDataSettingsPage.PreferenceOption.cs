/*
 * Nests a private immutable record pairing each preference key with display text; record equality
 * compares both values.
 */
using CalneRel.Services;

using Microsoft.Maui.Controls;

namespace CalneRel.Views;

public partial class PreferencesDataSettingsPage : SettingsSection
{
    private sealed record PreferenceOption(string Key, string DisplayName);
}
