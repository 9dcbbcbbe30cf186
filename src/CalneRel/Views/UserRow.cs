/*
 * Wraps one user's raw fields and derives the strings and colors a settings list binds to. Colors
 * come from the running application's resource dictionary by key, with fixed fallbacks.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class UsersSettingsPage : SettingsSection
{
}

public sealed record UserRow(int Id, string Username, string FullName, string Role, DateTime LastLoginDate, bool CanDelete, bool IsActive)
{
    /// <summary>
    /// Full name wins unless it is null, empty or whitespace; then the login name is shown.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(FullName) ? FullName : Username;

    public string Subtitle => Username + " · " + Role;

    public string UserName => "@" + Username;

    /// <summary>
    /// D4 zero-pads to four digits, so Id 7 gives "ID: 0007"; larger ids keep all their digits.
    /// </summary>
    public string IdText => $"ID: {Id:D4}";

    public bool IsAdminRole =>
        string.Equals(Role, "Admin", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Role, "Administrator", StringComparison.OrdinalIgnoreCase);

    public string StatusText => IsActive ? AppResources.StatusActiveWord : AppResources.StatusInactiveWord;

    public Color StatusDotColor =>
        Res(IsActive ? "Tertiary" : "Outline", IsActive ? Colors.LimeGreen : Colors.Gray);

    public Color RoleBadgeTextColor =>
        Res(IsAdminRole ? "Primary" : "OnSurfaceVariant", IsAdminRole ? Colors.MediumPurple : Colors.Gray);

    private static Color Res(string key, Color fallback)
    {
        var resources = Application.Current?.Resources;
        // A missing application, a missing key or a value that is not a Color all fall through to
        // the fallback.
        if (resources != null && resources.TryGetValue(key, out var value) && value is Color color)
            return color;
        return fallback;
    }

    /// <summary>
    /// DateTime.MinValue means no recorded login, shown as a dash.
    /// </summary>
    public string LastLoginMono =>
        LastLoginDate > DateTime.MinValue ? LastLoginDate.ToString("dd.MM.yyyy HH:mm") : "—";

    public string LastLoginText =>
        LastLoginDate > DateTime.MinValue
            ? $"Hyrja e fundit: {LastLoginDate:dd.MM.yyyy HH:mm}"
            : AppResources.UsersNeverSignedIn;

    public string Initials
    {
        get
        {
            var name = DisplayName.Trim();
            if (string.IsNullOrEmpty(name)) return "?";

            // Only the first two words count, e.g. "ana maria kola" gives "AM"; a single word like
            // "bob" gives "BO", and "x" gives "X".
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant();

            return name.Length < 2
                ? name.Substring(0, 1).ToUpperInvariant()
                : name.Substring(0, 2).ToUpperInvariant();
        }
    }
}
