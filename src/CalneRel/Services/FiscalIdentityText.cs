using Microsoft.Extensions.DependencyInjection;
using CalneRel.Core;
using CalneRel.Services.Interfaces;
using CalneRel.Resources.Strings;

namespace CalneRel.Services;

/// <summary>
/// Single source for the "business · NUI · POS" one-liner (sale status proofs,
/// logout audit banners...). Reads only local prefs/company (never blocks UI on
/// network). Falls back to the not-configured text when no registered business.
/// </summary>
public static class FiscalIdentityText
{
    public static async Task<string> GetCompactAsync()
    {
        try
        {
            var sp = Microsoft.Maui.IPlatformApplication.Current?.Services;
            var prefs = sp?.GetService<IPreferencesService>();
            if (prefs is null)
            {
                return AppResources.BusinessNotConfigured;
            }

            // Empty default so a missing business id counts as not configured, unlike the binding
            // service's "0" fallback.
            var nui = await prefs.GetAsync("fiscal_business_id", "");
            if (!FiscalIdentityDisplay.IsConfigured(nui))
            {
                return AppResources.BusinessNotConfigured;
            }

            var pos = await prefs.GetAsync("fiscal_pos_id", "1");
            // The environment only selects test styling for the compact text; it does not change
            // which preference keys are read.
            var env = FiscalArtifactChannel.Current;
            // P3.9: true iken tek banner satırına lokalize "Son Doğrulanan
            // Kimlik:" öneki (RU: «Последний подтвержденный профиль:»,
            // IDENTITY-TECH-NOTE §9.3). Bilinmiyorsa öneksiz dürüst metin.
            var activationRequired = string.Equals(
                await prefs.GetAsync("fiscal.binding.activation_required", "0"),
                "1", StringComparison.Ordinal);

            string? name = null;
            var db = sp?.GetService<IDatabaseService>();
            if (db is not null)
            {
                // A company lookup failure leaves the name null; the line is still built from the
                // business id and POS.
                try
                {
                    var company = await db.GetCompanyAsync();
                    name = company?.Name;
                }
                catch
                {
                }
            }

            var compact = FiscalIdentityDisplay.Compact(
                name, nui, pos, FiscalIdentityDisplay.IsTestEnvironment(env));
            if (string.IsNullOrEmpty(compact))
            {
                return AppResources.BusinessNotConfigured;
            }

            return activationRequired
                ? AppResources.RestoredIdentityPrefix + compact
                : compact;
        }
        catch
        {
            // Any unexpected failure, including service resolution, degrades to the not-configured
            // text instead of surfacing to the UI.
            return AppResources.BusinessNotConfigured;
        }
    }
}
