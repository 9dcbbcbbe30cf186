/*
 * Restores a local backup file for an admin user: it picks a file, reads it, checks its format,
 * asks for a passphrase, then runs a preflight check before any change. After the user confirms,
 * it stages the restore and either requests a restart or asks for a manual relaunch. The same
 * bytes and passphrase go to both PreflightRestoreAsync and StageRestoreAsync, and both calls run
 * inside RunBusyAsync.
 */
using CalneRel.Core.Backup;
using CalneRel.Resources.Strings;
using CalneRel.Services.Backup;
using CalneRel.ViewModels;
using System;

namespace CalneRel.Views;

/// <summary>
/// Data / Backup subpage: local backup restore.
/// </summary>
public partial class PreferencesDataSettingsPage : SettingsSection
{
    private async void OnBackupRestoreClicked(object? sender, EventArgs e)
    {
        // Keeps a second restore from starting while another busy operation runs.
        if (IsPageBusy) return;

        // A null user ends the flow without showing any message here.
        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user == null) return;

        FileResult? file;
        try { file = await FilePicker.Default.PickAsync(); }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
            return;
        }
        // A null result means the picker was dismissed without a choice.
        if (file == null) return;

        byte[] bytes;
        try
        {
            // The stream is disposed once the bytes are read, and any read failure is shown as an
            // error alert.
            using (var src = await file.OpenReadAsync())
                bytes = await BackupCryptoEnvelope.ReadBoundedAsync(src);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
            return;
        }
        // Unrecognised files are rejected before the user is asked for a passphrase.
        if (!BackupCryptoEnvelope.LooksLikeBackup(bytes))
        {
            await DisplayAlertAsync(AppResources.ErrorWord,
                AppResources.BackupNotAFile, AppResources.OkBtn);
            return;
        }

        string? pass = await PromptForPasswordAsync(
            AppResources.BackupPassphraseTitle,
            AppResources.BackupInspectPassphrasePrompt,
            AppResources.OkBtn);
        // An empty passphrase is treated the same as a cancelled prompt.
        if (string.IsNullOrEmpty(pass)) return;

        BackupRestorePreflight? pre = null;
        var inspectOk = await RunBusyAsync(async () =>
            pre = await _backupService.PreflightRestoreAsync(bytes, pass));
        // Stops if the busy run reports failure or the preflight produced no result.
        if (!inspectOk || pre == null) return;

        // This outcome is checked first so it gets the wrong-passphrase message rather than the
        // general incompatibility message.
        if (pre.Outcome == RestoreOutcome.IncompatibleTamperedOrCorrupt)
        {
            await DisplayAlertAsync(AppResources.BackupInspectTitle,
                AppResources.BackupInspectWrongPass, AppResources.OkBtn);
            return;
        }
        if (!RestorePreflightPolicy.IsRestorable(pre.Outcome) || !pre.IntegrityOk)
        {
            await DisplayAlertAsync(AppResources.BackupInspectTitle,
                AppResources.BackupRestoreIncompatible, AppResources.OkBtn);
            return;
        }

        // Only NewDeviceDataMigration gets the new-device wording; any other restorable outcome
        // uses the same-device text.
        var kind = pre.Outcome == RestoreOutcome.NewDeviceDataMigration
            ? AppResources.BackupOutcomeNewDevice
            : AppResources.BackupOutcomeSameDevice;
        if (!await DisplayAlertAsync(AppResources.BackupRestoreConfirmTitle,
            kind + "\n\n" + AppResources.BackupRestoreConfirmMsg,
            AppResources.BackupRestoreContinue, AppResources.Cancel))
            return;

        await RunBusyAsync(async () =>
        {
            var staged = await _backupService.StageRestoreAsync(bytes, pass, user.Id);
            // The staged result is checked again with the same rule used for the preflight.
            if (!RestorePreflightPolicy.IsRestorable(staged.Outcome) || !staged.IntegrityOk)
            {
                await DisplayAlertAsync(AppResources.BackupInspectTitle,
                    AppResources.BackupRestoreIncompatible, AppResources.OkBtn);
                return;
            }
            // Builds that cannot restart themselves are told to relaunch manually.
            if (!RestoreRestart.CanRestartItself)
            {
                await DisplayAlertAsync(AppResources.BackupRestoreStagedTitle,
                    AppResources.StartupRecoveryStagedManualMsg, AppResources.OkBtn);
                return;
            }
            var restartNow = await DisplayAlertAsync(AppResources.BackupRestoreStagedTitle,
                AppResources.BackupRestoreStagedMsg,
                AppResources.BackupRestoreRestartNow,
                AppResources.BackupRestoreRestartLater);
            // Choosing "later" sends no restart request, and the result of TryRequest is not
            // checked.
            if (restartNow)
                RestoreRestart.TryRequest();
        });
    }
}
