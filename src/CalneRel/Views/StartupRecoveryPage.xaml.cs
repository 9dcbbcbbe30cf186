/*
 * Lets the user pick a backup file, checks its shape, and after a passphrase prompt and a
 * preflight check stages it through the backup service for the next start, then offers a restart.
 * The picked bytes live in _bundle, and the _busy flag guards both click handlers.
 * UpdateActionState keeps the buttons, hint and labels in step with those two fields. Restore runs
 * in a fixed order: preflight, confirmation, staging, then an optional restart. Each failing step
 * shows a dialog and stops, and any exception is shown as its message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using CalneRel.Core.Backup;
using CalneRel.Resources.Strings;
using CalneRel.Services.Backup;

namespace CalneRel.Views;

/// <summary>
/// Offers a file-picker restore that stages the backup for the next start
/// -- never writes the live database from the UI.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StartupRecoveryPage : ContentPage
{
    private readonly IBackupService _backupService;
    /// <summary>
    /// Holds the bytes of the last picked file that passed the shape check; stays null until then,
    /// and a later rejected or cancelled pick leaves the earlier bundle in place.
    /// </summary>
    private byte[]? _bundle;
    /// <summary>
    /// Set only by SetBusy during a restore; both handlers return early while it is true, so a
    /// second tap can't start a parallel restore or replace the bundle mid-run.
    /// </summary>
    private bool _busy;
    public StartupRecoveryPage(IBackupService backupService)
    {
        InitializeComponent();
        _backupService = backupService;
    }

    private async void OnChooseBackupClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            FileResult? picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = AppResources.StartupRecoveryChooseFile
            });
            // A cancelled picker yields null; nothing changes and no error is shown.
            if (picked == null)
            {
                return;
            }

            await using Stream stream = await picked.OpenReadAsync();
            // The whole file is read into memory so the same bytes can be checked here and later
            // passed to both preflight and staging.
            byte[] bundle = await BackupCryptoEnvelope.ReadBoundedAsync(stream);
            // A rejected file shows an error and keeps whatever selection existed before.
            if (!BackupCryptoEnvelope.LooksLikeBackup(bundle))
            {
                await ShowDialogAsync(AppResources.ErrorWord, AppResources.BackupNotAFile, AppResources.OkBtn, null, AppDialogTone.Error);
                return;
            }

            _bundle = bundle;
            SelectedFileLabel.Text = picked.FileName;
            UpdateActionState();
        }
        catch (Exception ex)
        {
            await ShowDialogAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn, null, AppDialogTone.Error);
        }
    }

    private async void OnRestoreClicked(object? sender, EventArgs e)
    {
        if (_busy || _bundle == null)
        {
            return;
        }

        // An empty or cancelled passphrase ends here, before the busy state is set, so nothing
        // needs resetting.
        string? passphrase = await PasswordPromptPage.ShowAsync(this,
            AppResources.BackupPassphraseTitle, AppResources.BackupInspectPassphrasePrompt,
            AppResources.BackupRestoreContinue, AppResources.Cancel);
        if (string.IsNullOrEmpty(passphrase))
        {
            return;
        }

        SetBusy(true);
        try
        {
            BackupRestorePreflight preflight = await _backupService.PreflightRestoreAsync(_bundle, passphrase);
            // This outcome gets its own wrong-passphrase message and is tested before the general
            // restorability check.
            if (preflight.Outcome == RestoreOutcome.IncompatibleTamperedOrCorrupt)
            {
                await ShowDialogAsync(AppResources.BackupInspectTitle, AppResources.BackupInspectWrongPass,
                    AppResources.OkBtn, null, AppDialogTone.Error);
                return;
            }

            // Both the outcome and the integrity flag must pass; either one failing shows the
            // incompatible message.
            if (!RestorePreflightPolicy.IsRestorable(preflight.Outcome) || !preflight.IntegrityOk)
            {
                await ShowDialogAsync(AppResources.BackupInspectTitle, AppResources.BackupRestoreIncompatible,
                    AppResources.OkBtn, null, AppDialogTone.Error);
                return;
            }

            bool confirmed = await ShowDialogAsync(AppResources.BackupRestoreConfirmTitle,
                AppResources.StartupRecoveryConfirmMsg, AppResources.BackupRestoreContinue, AppResources.Cancel,
                AppDialogTone.Warning);
            if (!confirmed)
            {
                return;
            }

            // Staging returns its own result, which is checked the same way as the preflight
            // before anything is reported as staged.
            BackupRestorePreflight result = await _backupService.StageStartupRecoveryAsync(_bundle, passphrase);
            if (!RestorePreflightPolicy.IsRestorable(result.Outcome) || !result.IntegrityOk)
            {
                await ShowDialogAsync(AppResources.BackupInspectTitle, AppResources.BackupRestoreIncompatible,
                    AppResources.OkBtn, null, AppDialogTone.Error);
                return;
            }

            // Without self-restart, the user is told to restart manually and no restart button is
            // offered.
            if (!RestoreRestart.CanRestartItself)
            {
                await ShowDialogAsync(AppResources.BackupRestoreStagedTitle,
                    AppResources.StartupRecoveryStagedManualMsg, AppResources.OkBtn, null, AppDialogTone.Info);
                return;
            }

            // Passes 5 as autoAcceptAfterSeconds together with a countdown format, so the restart
            // choice is tied to a five-second countdown.
            bool restartRequested = await ShowDialogAsync(AppResources.BackupRestoreStagedTitle,
                AppResources.StartupRecoveryStagedMsg,
                AppResources.BackupRestoreRestartNow,
                AppResources.BackupRestoreRestartLater,
                AppDialogTone.Info,
                5,
                AppResources.StartupRecoveryRestartCountdown);
            // Choosing later leaves the backup staged for the next start; only a failed restart
            // request shows an error.
            if (restartRequested && !RestoreRestart.TryRequest())
            {
                await ShowDialogAsync(AppResources.ErrorWord, AppResources.StartupRecoveryRestartFailed,
                    AppResources.OkBtn, null, AppDialogTone.Error);
            }
        }
        catch (Exception ex)
        {
            await ShowDialogAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn, null, AppDialogTone.Error);
        }
        finally
        {
            // Runs on every exit path, early returns included, so the indicator and buttons are
            // always reset.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyIndicator.IsVisible = busy;
        BusyIndicator.IsRunning = busy;
        UpdateActionState();
    }

    private void UpdateActionState()
    {
        bool canRestore = !_busy && _bundle != null;
        RestoreButton.IsEnabled = canRestore;
        // Dimmed to 0.48 when disabled, while the hint explains why.
        RestoreButton.Opacity = canRestore ? 1.0 : 0.48;
        RestoreDisabledHint.IsVisible = !canRestore;
        NoFileLabel.IsVisible = _bundle == null;
        SelectedFileCard.IsVisible = _bundle != null;
        ChooseBackupButton.IsEnabled = !_busy;
    }

    /// <summary>
    /// Passes this page as the dialog owner; defaults give an info dialog with no cancel text and
    /// no countdown.
    /// </summary>
    private Task<bool> ShowDialogAsync(string title, string message, string acceptText,
        string? cancelText = null, AppDialogTone tone = AppDialogTone.Info, int autoAcceptAfterSeconds = 0,
        string? countdownFormat = null)
    {
        return AppDialogPage.ShowAsync(this, title, message, acceptText, cancelText, tone,
            autoAcceptAfterSeconds, countdownFormat);
    }
}
