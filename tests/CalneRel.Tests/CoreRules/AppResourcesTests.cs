/*
 * Checks the string resources behind AppResources. One test applies the English language and
 * compares a plain text, a lookup by key and a format string with its arguments filled in. The
 * other test walks every public static string property and reports any whose text is empty or has
 * no entry in the neutral resource set. The first test restores the default thread cultures
 * afterwards, so the applied language does not carry over into later tests.
 */
using System.Globalization;
using System.Reflection;
using CalneRel.Resources.Strings;
using CalneRel.Services;

namespace CalneRel.Tests.CoreRules;

public class AppResourcesTests
{
    [Fact]
    public void Lookups_ReturnTheTextAndFormatTheArguments_InTheAppliedLanguage()
    {
        // Saved before the language is applied and put back in finally, so they are restored even
        // when an assertion fails.
        var culture = CultureInfo.DefaultThreadCurrentCulture;
        var uiCulture = CultureInfo.DefaultThreadCurrentUICulture;
        try
        {
            LocalizationService.Apply("English");

            Assert.Equal("OK", AppResources.OkBtn);
            Assert.Equal("VAT is missing.", AppResources.Get("ImpTaxMissing"));
            Assert.Equal("5 transactions synced, 2 failed.",
                string.Format(AppResources.SyncCompletedIssuesMsgFormat, 5, 2));
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }
    }

    [Fact]
    public void EveryProperty_HasAnEntryInTheResourceFile()
    {
        // The invariant culture is the neutral resource file. Both flags are true, so the set is
        // loaded if needed and falls back to parent cultures.
        var entries = AppResources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)!;
        // Only the texts are collected, not the keys, because a property is judged by the text it
        // returns.
        var texts = entries.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Value!).ToHashSet();

        var missing = typeof(AppResources).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .Where(p =>
            {
                // GetValue takes null because the property is static.
                var text = (string)p.GetValue(null)!;
                // A missing entry comes back as its key, so a text equal to the name must be an entry of its own.
                return string.IsNullOrEmpty(text) || !texts.Contains(text)
                    || (text == p.Name && entries.GetString(p.Name) is null);
            })
            .Select(p => p.Name)
            .ToList();

        Assert.Empty(missing);
    }
}
