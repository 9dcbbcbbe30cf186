namespace CalneRel.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The Help/Updates/Diagnostics settings section: inspection print, version and
/// technical info, update check/download/install, diagnostics packages and the field
/// connector folder status.
/// </summary>
public partial class HelpUpdatesSettingsPage : SettingsSection
{
    private async void OnPrintInspectionClicked(
        object? sender,
        EventArgs e
    )
    {
        try
        {
            InspectionPrintButton.IsEnabled = false;
            // This placeholder marks a print in progress until the report or an error replaces it.
            InspectionStatusValue.Text = "…";

            string printerName = await _preferences.GetAsync("selected_printer", "");
            var printService =
                new Services.Printing.InspectionPrintService();
            // The paper profile is passed as 80 mm. The report returns the width actually
            // printable, which may differ.
            Services.Printing.InspectionPrintReport report =
                await printService.PrintAsync(printerName, 80);

            InspectionStatusValue.Text =
                $"{report.PrinterName} · {(report.DriverName ?? "—")} · " +
                $"{report.PrintableWidthMm} mm / profil {report.PaperProfileMm} mm" +
                Environment.NewLine +
                report.Message;

            // A report that did not print still fills the status line; the alert is shown in
            // addition to it.
            if (!report.Printed)
            {
                await DisplayAlertAsync(
                    CalneRel.Resources.Strings.AppResources.HuInspectionPrintFailedTitle,
                    string.Format(
                        CalneRel.Resources.Strings.AppResources.HuInspectionPrintFailedMessage,
                        report.Message),
                    CalneRel.Resources.Strings.AppResources.OkBtn
                );
            }
        }
        catch (Exception ex)
        {
            InspectionStatusValue.Text = ex.Message;
            await DisplayAlertAsync(
                CalneRel.Resources.Strings.AppResources.HuInspectionPrintFailedTitle,
                string.Format(
                    CalneRel.Resources.Strings.AppResources.HuInspectionPrintFailedMessage,
                    ex.Message),
                CalneRel.Resources.Strings.AppResources.OkBtn
            );
        }
        finally
        {
            // The button is re-enabled on success, failure and exception alike.
            InspectionPrintButton.IsEnabled = true;
        }
    }
    private async void OnCopyTechInfoClicked(object? sender, EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(_techInfoLine);
            CopyStatusLabel.Text = CalneRel.Resources.Strings.AppResources.HuCopiedToast;
            CopyStatusLabel.IsVisible = true;
        }
        catch (Exception)
        {
            // A clipboard write failing never breaks the section.
        }
    }

    private async void OnCopyVersionClicked(object? sender, EventArgs e)
    {
        try
        {
            // Example result: "MimeNia 2.1 (Build 345)", built from the display version and the
            // installed build number.
            string buildText =
                $"MimeNia {Services.AppVersionDisplay.Current()} " +
                $"(Build {InstalledBuildNumberText()})";
            await Clipboard.Default.SetTextAsync(buildText);
            CopyStatusLabel.Text = CalneRel.Resources.Strings.AppResources.HuCopiedToast;
            CopyStatusLabel.IsVisible = true;
        }
        catch (Exception)
        {
        }
    }

    private void OnOpenLicenseClicked(object? sender, EventArgs e) =>
        GoTo("LicenseSettingsPage");

    private void OnOpenFiscalClicked(object? sender, EventArgs e) =>
        GoTo("FiscalSettingsPage");

    private void OnOpenConnectorClicked(object? sender, EventArgs e) =>
        GoTo("ConnectorSettingsPage");

    private async void OnCheckUpdateClicked(object? sender, EventArgs e)
    {
        // Block a concurrent second tap on the same button and on other busy actions.
        if (IsPageBusy) return;

        await RunBusyAsync(async () =>
        {
            // Give the user immediate feedback that something is actually
            // happening, not just a spinner on its own.
            UpdateMessageLabel.Text = CalneRel.Resources.Strings.AppResources.HuUpdateChecking;
            // The hint stays hidden until an outcome is known. It reappears only for "not
            // configured".
            UpdateHintLabel.IsVisible = false;

            var checkStep = _supportEvents?.Step("update", "check", null);
            try
            {
                // The check is not cancellable from this page; it finishes inside the busy scope.
                var decision = await _updateCheck.CheckAsync(default);
                checkStep?.Ok(decision.Outcome.ToString());
                // The decision is kept so the download handler can act on it later.
                _decision = decision;

                await RecordUpdateTelemetryBestEffortAsync(
                    "check",
                    decision.Outcome.ToString(),
                    decision.Code,
                    decision
                );

                UpdateMessageLabel.Text = DescribeUpdate(decision);

                // Only the "not configured" case keeps the hint label.
                UpdateHintLabel.IsVisible =
                    decision.Outcome == Core.Updates.UpdateDecisionOutcome.NotConfigured;

                // Manual update steps are shown for every outcome except an available update.
                UpdateManualStepsLabel.IsVisible =
                    decision.Outcome != Core.Updates.UpdateDecisionOutcome.UpdateAvailable;

                await RefreshUpdateActionsAsync(decision);
            }
            finally
            {
                // The step is disposed even when the check throws, so it is never left open.
                checkStep?.Dispose();
            }
        });
    }

    /// <summary>
    /// Decides which update button (if any) to show for the current decision: nothing
    /// when there is nothing to install, "Download and verify" while nothing trustworthy
    /// is on disk yet, and "Install and restart" once the artifact on disk verifies.
    /// Never enables installation for anything but an installable decision.
    /// </summary>
    private async Task RefreshUpdateActionsAsync(Core.Updates.UpdateDecision decision)
    {
        UpdateProgressPanel.IsVisible = false;
        UpdateCancelButton.IsVisible = false;
        UpdateDownloadButton.IsVisible = false;
        UpdateInstallButton.IsVisible = false;

        // Installation is only ever offered for an installable decision that carries a manifest;
        // every other outcome leaves all four controls hidden after the reset above.
        if (!decision.IsInstallable || decision.Manifest is null)
        {
            return;
        }

        // The artifact may already be on disk from an earlier download, so it is re-verified
        // against the current manifest before the install button is trusted.
        var localArtifact = await _artifacts.VerifyOnDiskAsync(decision.Manifest, default);
        if (localArtifact.Ok)
        {
            UpdateInstallButton.IsVisible = true;
            UpdateMessageLabel.Text = CalneRel.Resources.Strings.AppResources.HuUpdateVerified;
        }
        else
        {
            UpdateDownloadButton.IsVisible = true;
        }
    }
    /// <summary>
    /// Downloads and verifies the installable artifact. Cancellable and
    /// progress-reporting; on success the install button is offered, otherwise a retry.
    /// </summary>
    private async void OnDownloadUpdateClicked(object? sender, EventArgs e)
    {
        // Take a snapshot of the decision, so a check that finishes during the download cannot
        // swap the manifest this download is verifying against.
        var decision = _decision;
        if (decision?.Manifest is null || !decision.IsInstallable)
        {
            return;
        }

        // Dispose the previous source before replacing it; the cancel handler always targets the
        // newest download.
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();

        UpdateDownloadButton.IsVisible = false;
        UpdateInstallButton.IsVisible = false;
        UpdateCancelButton.IsVisible = true;
        UpdateProgressPanel.IsVisible = true;
        UpdateProgressBar.Progress = 0;
        UpdateProgressLabel.Text =
            string.Format(CalneRel.Resources.Strings.AppResources.HuUpdateDownloadingFormat, 0);

        // The Progress instance is created on the UI thread, so its callbacks are posted back
        // there and can touch controls. The fraction runs from 0 to 1, so 0.456 is shown as 46.
        var progress = new Progress<Services.Updates.ArtifactDownloadProgress>(p =>
        {
            UpdateProgressBar.Progress = p.Fraction;
            UpdateProgressLabel.Text = string.Format(
                CalneRel.Resources.Strings.AppResources.HuUpdateDownloadingFormat,
                (int)Math.Round(p.Fraction * 100)
            );
        });

        var downloadStep =
            _supportEvents?.Step("update", "download", decision.Manifest?.VersionDisplay?.ToString());
        try
        {
        var result = await _artifacts.DownloadAsync(
            decision.Manifest,
            progress,
            _downloadCts.Token
        );

        // The support step is closed as a success only when the artifact both downloaded and
        // verified. Any failure code is recorded with it.
        if (result.Ok) downloadStep?.Ok("verified"); else downloadStep?.Fail(result.Code, null);

        await RecordUpdateTelemetryBestEffortAsync(
            "download",
            result.Ok ? "verified" : "failed",
            result.Code,
            decision
        );

        // The progress panel and cancel button are hidden on both success and failure, so exactly
        // one of install or retry is left visible.
        UpdateProgressPanel.IsVisible = false;
        UpdateCancelButton.IsVisible = false;

        if (result.Ok)
        {
            UpdateMessageLabel.Text = CalneRel.Resources.Strings.AppResources.HuUpdateVerified;
            UpdateInstallButton.IsVisible = true;
        }
        else
        {
            UpdateMessageLabel.Text = string.Format(
                CalneRel.Resources.Strings.AppResources.HuUpdateDownloadFailedFormat,
                result.Code
            );
            // Offer a retry.
            UpdateDownloadButton.IsVisible = true;
        }
        }
        finally
        {
            downloadStep?.Dispose();
        }
    }

    /// <summary>
    /// Cancel may race with disposal of the source in a later download, so any exception here is
    /// swallowed.
    /// </summary>
    private void OnCancelDownloadClicked(object? sender, EventArgs e)
    {
        // Best-effort.
        try { _downloadCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Explicit pre-update backup: asks for a backup passphrase twice, runs the local
    /// backup and, once it succeeds, continues into the install flow.
    /// </summary>
    private async void OnBackupNowClicked(object? sender, EventArgs e)
    {
        if (IsPageBusy) return;

        var accountUser = await RequireCurrentUserAsync(true);
        if (accountUser is null)
        {
            return;
        }

        string? pass = await PromptForPasswordAsync(
            CalneRel.Resources.Strings.AppResources.BackupPassphraseTitle,
            CalneRel.Resources.Strings.AppResources.BackupPassphrasePrompt,
            CalneRel.Resources.Strings.AppResources.OkBtn
        );
        // A cancelled or empty prompt ends the flow silently, without an error.
        if (string.IsNullOrEmpty(pass)) return;

        // The minimum is 8 characters, counted as UTF-16 code units.
        if (pass.Length < 8)
        {
            await DisplayAlertAsync(
                CalneRel.Resources.Strings.AppResources.ErrorWord,
                CalneRel.Resources.Strings.AppResources.BackupPassphraseTooShort,
                CalneRel.Resources.Strings.AppResources.OkBtn
            );
            return;
        }

        var confirm = await PromptForPasswordAsync(
            CalneRel.Resources.Strings.AppResources.BackupPassphraseTitle,
            CalneRel.Resources.Strings.AppResources.BackupPassphraseConfirmPrompt,
            CalneRel.Resources.Strings.AppResources.OkBtn
        );
        // The comparison is ordinal and case-sensitive. A cancelled confirmation (null) counts as
        // a mismatch.
        if (!string.Equals(confirm, pass, StringComparison.Ordinal))
        {
            await DisplayAlertAsync(
                CalneRel.Resources.Strings.AppResources.ErrorWord,
                CalneRel.Resources.Strings.AppResources.BackupPassphraseMismatch,
                CalneRel.Resources.Strings.AppResources.OkBtn
            );
            return;
        }
        // The lambda sets this flag, because the result is needed after the busy wrapper returns.
        bool created = false;

        await RunBusyAsync(async () =>
        {
            UpdateMessageLabel.Text = CalneRel.Resources.Strings.AppResources.HuUpdateBackupRunning;

            // The passphrase and the account id both go to the backup workflow. The install flow
            // continues only if this reports success.
            var outcome = await _backupWorkflow.RunAsync(pass, accountUser.Id);
            created = outcome.Success;
            if (!created)
            {
                UpdateMessageLabel.Text = string.Format(
                    CalneRel.Resources.Strings.AppResources.ExportSaveFailedFormat,
                    outcome.Error ?? string.Empty);
            }
        });

        if (!created)
        {
            return;
        }

        // The backup button is hidden only after a successful backup, so a failed one can be
        // retried.
        UpdateBackupNowButton.IsVisible = false;

        // The install handler is invoked directly, with the original sender and arguments, once
        // the busy scope has ended.
        OnInstallUpdateClicked(sender, e);
    }

#if false // Same member as HelpUpdatesSettingsPage.UpdateInstall.cs's RecordUpdateTelemetryBestEffortAsync, which is kept: it writes the telemetry.update setting the support bundle reads.
    /// <summary>
    /// Persists an update telemetry record through the database service.
    /// The write is explicitly best-effort: a telemetry failure, timeout, lock or
    /// cancellation never changes update behaviour or propagates to the caller.
    /// </summary>
    private async Task RecordUpdateTelemetryBestEffortAsync(
        string stage,
        string? outcome,
        string? code,
        Core.Updates.UpdateDecision? decision
    )
    {
        // Every exception is swallowed, including cancellation, so telemetry cannot alter the
        // update flow.
        try
        {
            await _db.RecordUpdateTelemetryAsync(
                stage: stage,
                outcome: outcome,
                code: code,
                installedVersion: Services.AppVersionDisplay.TelemetryInstalled(),
                targetVersion: decision?.Manifest?.VersionDisplay.ToString(),
                applicationId: UpdateEndpointConfiguration.ApplicationId,
                platform: Microsoft.Maui.Devices.DeviceInfo.Platform.ToString(),
                channel: UpdateEndpointConfiguration.StatusReportsPublicationChannel
                    ? UpdateEndpointConfiguration.DeliveryChannel
                    : null
            );
        }
        catch (OperationCanceledException)
        {
            // ignored — best effort only
        }
        catch
        {
            // ignored — best effort only
        }
    }

#endif

    /// <summary>
    /// Rolls back the update preparation and reports the refusal, or that services
    /// could not be restored, then offers the install button again.
    /// </summary>
    private async Task RollbackAndReportAsync(
        Services.Updates.UpdatePreparation preparation,
        string refusalMessage
    )
    {
        // Rollback runs with no cancellation, so a restore that has started always runs to
        // completion.
        var restore = await _preparation.RollbackAsync(
            preparation,
            CancellationToken.None
        );

        // A failed restore takes precedence over the refusal reason. The operator sees that
        // services were not brought back.
        UpdateMessageLabel.Text = restore.Restored
            ? refusalMessage
            : CalneRel.Resources.Strings.AppResources.HuUpdateServicesNotRestored;
        UpdateInstallButton.IsVisible = true;
    }

    private static string DescribePreparation(Services.Updates.UpdatePreparationStage stage) =>
        stage switch
        {
            Services.Updates.UpdatePreparationStage.WaitingForActiveWork =>
                CalneRel.Resources.Strings.AppResources.HuUpdateFinishingActiveWork,
            _ =>
                CalneRel.Resources.Strings.AppResources.HuUpdatePreparing,
        };

    private Task<bool> ReleaseUpdateResourcesAsync(CancellationToken ct)
    {
        try
        {
            // Resources count as released only when the HTTP service is not running. An exception
            // reports not released.
            return Task.FromResult(!_http.IsRunning);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Outcomes not listed fall back to the service-unavailable text. The coupon cases include
    /// their count.
    /// </summary>
    private static string DescribeReadiness(Core.Updates.UpdateReadiness readiness) =>
        readiness.Outcome switch
        {
            Core.Updates.UpdateReadinessOutcome.CouponsAwaitingTransmission =>
                string.Format(
                    CalneRel.Resources.Strings.AppResources.HuUpdateBlockedCouponsFormat,
                    readiness.Count),
            Core.Updates.UpdateReadinessOutcome.CouponsAwaitingReconciliation =>
                string.Format(
                    CalneRel.Resources.Strings.AppResources.HuUpdateBlockedUnconfirmedFormat,
                    readiness.Count),
            Core.Updates.UpdateReadinessOutcome.LedgerChainBroken =>
                CalneRel.Resources.Strings.AppResources.HuUpdateBlockedChain,
            Core.Updates.UpdateReadinessOutcome.TillBusy =>
                CalneRel.Resources.Strings.AppResources.HuUpdateBlockedBusy,
            Core.Updates.UpdateReadinessOutcome.BackupRequired =>
                CalneRel.Resources.Strings.AppResources.HuUpdateBlockedBackup,
            Core.Updates.UpdateReadinessOutcome.InsufficientDiskSpace =>
                CalneRel.Resources.Strings.AppResources.HuUpdateBlockedDisk,
            Core.Updates.UpdateReadinessOutcome.PlatformCannotInstall =>
                CalneRel.Resources.Strings.AppResources.HuUpdateBlockedPlatform,
            _ => CalneRel.Resources.Strings.AppResources.HuUpdateServiceUnavailable,
        };

    /// <summary>
    /// Unsupported platform, wrong application and wrong channel all share one message. Unknown
    /// outcomes fall back to "service unavailable".
    /// </summary>
    private static string DescribeUpdate(Core.Updates.UpdateDecision decision)
    {
        switch (decision.Outcome)
        {
            case Core.Updates.UpdateDecisionOutcome.NotConfigured:
                return CalneRel.Resources.Strings.AppResources.HuUpdateNotConfigured;
            case Core.Updates.UpdateDecisionOutcome.UpToDate:
                return CalneRel.Resources.Strings.AppResources.HuUpdateUpToDate;
            case Core.Updates.UpdateDecisionOutcome.UpdateAvailable:
                return string.Format(
                    CalneRel.Resources.Strings.AppResources.HuUpdateAvailableFormat,
                    VersionOf(decision)
                );
            case Core.Updates.UpdateDecisionOutcome.UntrustedManifest:
                return CalneRel.Resources.Strings.AppResources.HuUpdateUntrusted;
            case Core.Updates.UpdateDecisionOutcome.InvalidManifest:
                return CalneRel.Resources.Strings.AppResources.HuUpdateInvalidManifest;
            case Core.Updates.UpdateDecisionOutcome.ServiceUnavailable:
                return CalneRel.Resources.Strings.AppResources.HuUpdateServiceUnavailable;
            case Core.Updates.UpdateDecisionOutcome.UnsupportedPlatform:
            case Core.Updates.UpdateDecisionOutcome.WrongApplication:
            case Core.Updates.UpdateDecisionOutcome.WrongChannel:
                return CalneRel.Resources.Strings.AppResources.HuUpdateNotForThisBuild;
            default:
                return CalneRel.Resources.Strings.AppResources.HuUpdateServiceUnavailable;
        }
    }

    /// <summary>
    /// A decision without a manifest formats as an empty version, not null.
    /// </summary>
    private static string VersionOf(Core.Updates.UpdateDecision decision) =>
        decision.Manifest?.VersionDisplay.ToString() ?? string.Empty;
    private void CaptureOperatorContext()
    {
        try
        {
            // The picker value is passed as null when nothing or a non-string item is selected.
            _operatorContext?.Save(
                DiagCategoryPicker.SelectedItem as string,
                DiagDoingEditor.Text,
                DiagExpectedEditor.Text,
                DiagHappenedEditor.Text
            );
        }
        catch (Exception)
        {
            // Best-effort helper context: a settings-write failure never blocks bundle build.
        }
    }

    /// <summary>
    /// Clears the persisted helper context and the on-screen fields once a diagnostic
    /// has been sent or saved, so the next incident starts from a clean slate.
    /// </summary>
    private void ResetOperatorContext()
    {
        try
        {
            _operatorContext?.Clear();
            DiagCategoryPicker.SelectedItem = null;
            DiagDoingEditor.Text = string.Empty;
            DiagExpectedEditor.Text = string.Empty;
            DiagHappenedEditor.Text = string.Empty;
        }
        catch (Exception)
        {
            // Best-effort: never blocks the send/save path.
        }
    }
    private async void OnSendDiagnosticClicked(object? sender, EventArgs e)
    {
        // Guard against a concurrent second tap while a send/save is in flight.
        if (IsPageBusy) return;

        // The user lookup may prompt the operator. A null result aborts before consent is asked.
        if (await RequireCurrentUserAsync(true) is null)
        {
            return;
        }

        if (!await DisplayAlertAsync(
            CalneRel.Resources.Strings.AppResources.HuDiagCardTitle,
            CalneRel.Resources.Strings.AppResources.HuDiagSendConsent,
            CalneRel.Resources.Strings.AppResources.HuDiagSendBtn,
            CalneRel.Resources.Strings.AppResources.Cancel))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Persist the operator's helper note before the upload.
            CaptureOperatorContext();

            var outcome = await _supportUpload.UploadAsync();
            DiagResultLabel.IsVisible = true;
            if (outcome.Ok)
            {
                // The context is cleared only after a successful upload, so a failed send keeps
                // the operator's notes for a retry.
                ResetOperatorContext();
                DiagResultLabel.Text =
                    CalneRel.Resources.Strings.AppResources.HuDiagSendOk;
                // Theme colours are looked up by key; green or red is used when the key is
                // missing.
                DiagResultLabel.TextColor = GetColor("Tertiary", Colors.Green);
                await _db.LogActionAsync(
                    "Settings",
                    "SUPPORT_DIAGNOSTIC_PACKAGE_SENT",
                    "diagnostics", null,
                    new
                    {
                        Date = DateTime.Now,
                        CorrelationId = outcome.CorrelationId,
                    },
                    CurrentUser.Id);
            }
            else
            {
                DiagResultLabel.Text = string.Format(
                    CalneRel.Resources.Strings.AppResources.HuDiagSendFailedFormat,
                    outcome.Code);
                DiagResultLabel.TextColor = GetColor("Error", Colors.Red);
            }
        });
    }
    private async void OnCreateDiagnosticClicked(object? sender, EventArgs e)
    {
        // Unlike sending, creation needs a user already signed in and does not prompt for one.
        if (CurrentUser is null || IsPageBusy) return;

        if (!await DisplayAlertAsync(
            CalneRel.Resources.Strings.AppResources.HuDiagCardTitle,
            CalneRel.Resources.Strings.AppResources.HuDiagConsentMsg,
            CalneRel.Resources.Strings.AppResources.HuDiagCreateBtn,
            CalneRel.Resources.Strings.AppResources.Cancel
        ))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Persist the operator's helper note before the bundle is built.
            CaptureOperatorContext();

            (byte[] zipData, string fileName) = await _supportBundle.BuildAsync();

            Services.ExportResult saved = await Services.ExportShareService.SaveAsync(
                zipData,
                fileName,
                Core.Export.ExportCategory.Support,
                CalneRel.Resources.Strings.AppResources.HuDiagCardTitle,
                true
            );

            // Returning before the audit log and the reset keeps the operator's notes when saving
            // fails.
            if (!saved.Saved)
            {
                DiagResultLabel.IsVisible = true;
                DiagResultLabel.Text = string.Format(
                    CalneRel.Resources.Strings.AppResources.ExportSaveFailedFormat,
                    saved.Error ?? string.Empty);
                DiagResultLabel.TextColor = GetColor("Error", Colors.Red);
                return;
            }

            await _db.LogActionAsync(
                "Settings",
                "SUPPORT_DIAGNOSTIC_PACKAGE_CREATED",
                "diagnostics", null,
                new { Date = DateTime.Now, File = fileName },
                CurrentUser.Id);

            DiagResultLabel.IsVisible = true;

            // The helper context is cleared only once the package has been saved and logged.
            ResetOperatorContext();
            DiagResultLabel.Text = string.Format(
                CalneRel.Resources.Strings.AppResources.SupportBundleSavedFormat,
                saved.Location);
            DiagResultLabel.TextColor = GetColor("Tertiary", Colors.Green);
        });
    }

    private void GoTo(string route)
    {
        // When the host is not the settings view, navigation does nothing.
        if (HostPage is SettingsView settings)
        {
            settings.GoToSection(route);
        }
    }

    private static string PlatformName()
    {
        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }

        if (OperatingSystem.IsAndroid())
        {
            return "Android";
        }

        // On other platforms the name comes from device info. A throwing lookup yields the
        // "unknown" text.
        return SafeGet(() => DeviceInfo.Current.Platform.ToString());
    }

    private static string DeviceModel()
    {
        string manufacturer = DeviceInfo.Current.Manufacturer ?? string.Empty;
        string model = DeviceInfo.Current.Model ?? string.Empty;
        // Blank parts are dropped, so an empty manufacturer with model "X1" gives "X1". When both
        // are blank, the device idiom is shown instead.
        string combined =
            string.Join(" ", new[] { manufacturer, model }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
                .Trim();

        if (!string.IsNullOrWhiteSpace(combined))
        {
            return combined;
        }

        return DeviceInfo.Current.Idiom.ToString();
    }
    private static string LicenseStateText(Core.Licensing.LicenseState state) =>
        state switch
        {
            Core.Licensing.LicenseState.Active =>
                CalneRel.Resources.Strings.AppResources.LicStatusActive,
            Core.Licensing.LicenseState.ExpiringSoon =>
                CalneRel.Resources.Strings.AppResources.LicStatusExpiringSoon,
            Core.Licensing.LicenseState.Expired =>
                CalneRel.Resources.Strings.AppResources.LicStatusExpired,
            Core.Licensing.LicenseState.NotYetValid =>
                CalneRel.Resources.Strings.AppResources.LicStatusNotYetValid,
            Core.Licensing.LicenseState.Missing =>
                CalneRel.Resources.Strings.AppResources.LicStatusMissing,
            Core.Licensing.LicenseState.Invalid =>
                CalneRel.Resources.Strings.AppResources.LicStatusInvalid,
            _ => CalneRel.Resources.Strings.AppResources.HuUnknown,
        };

    /// <summary>
    /// Example: NUI "123", no branch, POS "7" and environment "TEST" give "NUI 123 · POS 7 · TEST".
    /// With no fields set, or no payload, the result is "—".
    /// </summary>
    private static string LicenseScope(Core.Licensing.LicensePayload? p)
    {
        if (p is null)
        {
            return "—";
        }

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(p.BusinessNui))
        {
            parts.Add("NUI " + p.BusinessNui);
        }

        if (!string.IsNullOrWhiteSpace(p.BranchId))
        {
            parts.Add("Dega " + p.BranchId);
        }

        if (!string.IsNullOrWhiteSpace(p.PosId))
        {
            parts.Add("POS " + p.PosId);
        }

        if (!string.IsNullOrWhiteSpace(p.Environment))
        {
            parts.Add(p.Environment);
        }

        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }
    private static string FolderCounts(string root)
    {
        // Only files directly in the subfolder are counted. A missing or unreadable folder counts
        // as 0, so it looks the same as an empty one.
        int Count(string sub)
        {
            try
            {
                string dir = Path.Combine(root, sub);
                return Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        // A blank or inaccessible root shows "not configured" instead of five zero counts.
        if (string.IsNullOrWhiteSpace(root) || !SafeDirExists(root))
        {
            return CalneRel.Resources.Strings.AppResources.HuNotConfigured;
        }

        return $"{CalneRel.Resources.Strings.AppResources.HuFieldInbox} {Count("inbox")} · {CalneRel.Resources.Strings.AppResources.HuFieldProcessing} {Count("processing")} · " +
               $"{CalneRel.Resources.Strings.AppResources.HuFieldCompleted} {Count("completed")} · {CalneRel.Resources.Strings.AppResources.HuFieldFailed} {Count("failed")} · " +
               $"{CalneRel.Resources.Strings.AppResources.HuFieldQuarantine} {Count("quarantine")}";
    }

    private static bool SafeDirExists(string p)
    {
        try
        {
            return Directory.Exists(p);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Whitespace-only values count as not configured. Other values are shown trimmed.
    /// </summary>
    private static string OrNotConfigured(string value) =>
        string.IsNullOrWhiteSpace(value) ? CalneRel.Resources.Strings.AppResources.HuNotConfigured : value.Trim();

    private static string SafeTrim(string? s) => (s ?? "").Trim();

    private static string SafeGet(Func<string> f)
    {
        try
        {
            return f();
        }
        catch
        {
            return CalneRel.Resources.Strings.AppResources.HuUnknown;
        }
    }

    private static Color GetColor(string key, Color fallback)
    {
        // Application.Current can be null, for example outside a running app. The fallback colour
        // is then used.
        var dict = Microsoft.Maui.Controls.Application.Current?.Resources;
        if (dict is not null && dict.TryGetValue(key, out var v) && v is Color c)
        {
            return c;
        }

        return fallback;
    }
}
