using AppResources = CalneRel.Resources.Strings.AppResources;

namespace CalneRel.Core.Legal;

/// <summary>
/// The policy texts the pages show. The full wording is not in the repository; these are built
/// from the policy summary strings, under the versions the acceptance records.
/// </summary>
public static class PolicyText
{
    public static string Terms() => string.Join(Environment.NewLine + Environment.NewLine,
        string.Format(AppResources.LegalVersionFormat, "2026-07-01"),
        AppResources.LegalSummaryDataLocal,
        AppResources.LegalSummaryBackups,
        AppResources.LegalSummaryLicense,
        AppResources.LegalSummaryConfirmation,
        AppResources.LegalSummaryUninstall);

    public static string Privacy() => string.Join(Environment.NewLine + Environment.NewLine,
        string.Format(AppResources.LegalVersionFormat, "2026-07-02"),
        AppResources.LegalSummaryDataLocal,
        AppResources.LegalSummaryBackups);
}
