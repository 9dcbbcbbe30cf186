using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

/// <summary>The operator-only legacy-coupon override prompt chain shared by the correct-document pages.
/// It authenticates an administrator, captures the reason, cross-checks the printed-coupon evidence
/// against the canonical identifier of the loaded original, and returns the override record. Null means
/// no override: every step is cancellable, and a rejected administrator or an evidence mismatch ends the
/// chain with an error message.</summary>
public static class CorrectionOverridePrompt
{
    public static async System.Threading.Tasks.Task<CorrectionLegacyOverride> CollectAsync(
        IAlertService alerts, IAuthenticationService auth, Transaction original, User operatorUser,
        string couponIdCanonical)
    {
        // Declining the explanation ends the chain before any credential is asked for.
        if (!await alerts.ShowConfirmationAsync(
                AppResources.CorrectionOverrideTitle,
                string.Format(AppResources.CorrectionOverrideExplainFormat, original.TransactionNumber),
                AppResources.YesBtn, AppResources.NoBtn))
            return null;

        var adminUser = await alerts.ShowPromptAsync(
            AppResources.CorrectionOverrideTitle, AppResources.CorrectionOverrideAdminUserMsg,
            AppResources.OkBtn, AppResources.CancelBtn,
            AppResources.CorrectionOverrideAdminUserPlaceholder, "", false);
        // A cancelled or blank prompt returns null, which callers treat as no override.
        if (string.IsNullOrWhiteSpace(adminUser)) return null;

        var adminPassword = await alerts.ShowPasswordPromptAsync(
            AppResources.CorrectionOverrideTitle, AppResources.CorrectionOverrideAdminPasswordMsg,
            AppResources.OkBtn, AppResources.CancelBtn,
            AppResources.CorrectionOverrideAdminPasswordPlaceholder);
        if (string.IsNullOrWhiteSpace(adminPassword)) return null;

        // Only the user name is trimmed; the password is passed exactly as typed.
        var admin = await auth.VerifyAdministratorAsync(adminUser.Trim(), adminPassword);
        if (admin == null)
        {
            // A rejected administrator gets an error, unlike a cancellation, which ends silently.
            await alerts.ShowErrorAsync(AppResources.CorrectionOverrideAdminRejectedMsg, null);
            return null;
        }

        var reason = await alerts.ShowPromptAsync(
            AppResources.CorrectionOverrideTitle, AppResources.CorrectionOverrideReasonMsg,
            AppResources.OkBtn, AppResources.CancelBtn,
            AppResources.CorrectionOverrideReasonPlaceholder, "", false);
        if (string.IsNullOrWhiteSpace(reason)) return null;

        var evidence = await alerts.ShowPromptAsync(
            AppResources.CorrectionOverrideTitle, AppResources.CorrectionOverrideEvidenceMsg,
            AppResources.OkBtn, AppResources.CancelBtn,
            AppResources.CorrectionOverrideEvidencePlaceholder, "", false);
        if (string.IsNullOrWhiteSpace(evidence)) return null;

        // The identifier evidence must match the loaded original exactly; anything else is rejected here.
        if (!string.Equals(evidence.Trim(), couponIdCanonical, System.StringComparison.Ordinal))
        {
            await alerts.ShowErrorAsync(AppResources.CorrectionOverrideEvidenceMismatchMsg, null);
            return null;
        }

        // Without an operator the administrator is recorded in both roles. The reason and evidence
        // are stored trimmed, and the timestamp is in UTC.
        return new CorrectionLegacyOverride(
            admin.Username, operatorUser?.Username ?? admin.Username, reason.Trim(),
            CorrectionEvidenceKind.PrintedCouponId, evidence.Trim(), System.DateTime.UtcNow);
    }
}
