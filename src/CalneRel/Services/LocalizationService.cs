using System.Globalization;

namespace CalneRel.Services;

public static class LocalizationService
{
    private static readonly Dictionary<string, string> _languageToCulture = new(StringComparer.Ordinal)
    {
        { "Albanian", "sq" },
        { "English", "en" },
        { "Serbian", "sr" },
    };

    /// <summary>
    /// Applies the fixed locale policy: display culture follows the language
    /// setting, number formatting is always invariant (dot decimal separator).
    /// This keeps persisted/transmitted fiscal decimal strings machine-independent
    /// regardless of whether the operator selects Albanian, English, or Serbian.
    /// </summary>
    public static void Apply(string languageName)
    {
        // An unknown language name falls back to Albanian.
        var targetCode = _languageToCulture.GetValueOrDefault(languageName, "sq");
        // The culture is cloned so that its number format can be changed; a new CultureInfo's
        // format may otherwise be shared or read-only.
        var culture = (CultureInfo)new CultureInfo(targetCode).Clone();

        // Only the decimal and group separators are overridden. Other culture data, such as date
        // formats, still follows the chosen language.
        foreach (var nf in new[] { culture.NumberFormat })
        {
            nf.NumberDecimalSeparator = ".";
            nf.NumberGroupSeparator = ",";
            nf.CurrencyDecimalSeparator = ".";
            nf.CurrencyGroupSeparator = ",";
            nf.PercentDecimalSeparator = ".";
            nf.PercentGroupSeparator = ",";
        }

        // Default thread cultures apply only to threads that have not set their own culture. A
        // thread whose culture is already set keeps it.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
