using CalneRel.Core.Support;
using CalneRel.Core.Updates;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;

namespace CalneRel.Views;

public partial class HelpUpdatesSettingsPage : SettingsSection
{
    private async Task PopulateUpdateAsync()
    {
        try
        {
            UpdateVersionValue.Text =
                AppResources.HuFieldVersion + " " +
                AppVersionDisplay.Current() + " · " +
                "Build " + InstalledBuildNumberText();

            // The ??= assignment sets the categories only on the first load, keeping the current
            // picker selection on later loads.
            DiagCategoryPicker.ItemsSource ??=
                new[] { "update", "printing", "fiscal", "connector", "license", "other" };
            SendDiagnosticButton.IsVisible = _supportUpload.IsConfigured;
            DiagSendUnavailableLabel.IsVisible = !_supportUpload.IsConfigured;

            if (!_updateCheck.IsConfigured)
            {
                UpdateMessageLabel.Text = AppResources.HuUpdateNotConfigured;
                UpdateHintLabel.IsVisible = true;
                return;
            }

            UpdateMessageLabel.Text = "";
            UpdateHintLabel.IsVisible = false;
        }
        catch { /* non-fatal */ }
    }

    private async void OnPrinterCalibrationPrintClicked(object? sender, EventArgs e)
    {
        try
        {
            CalibrationPrintButton.IsEnabled = false;
            CalibrationStatusValue.Text = "…";
            CalibrationStatusValue.Text = AppResources.HelpCalibrationUnverified;
        }
        catch (Exception ex) { CalibrationStatusValue.Text = ex.Message; }
        finally { CalibrationPrintButton.IsEnabled = true; }
    }

    private async Task RecordUpdateTelemetryBestEffortAsync(
        string stage,
        string outcome,
        string? code,
        UpdateDecision? decision)
    {
        try
        {
            var manifest = decision?.Manifest;
            // Round-trip "O" format keeps the UTC timestamp culture-independent, for example
            // 2000-01-01T00:00:00.0000000Z.
            var recordedAt = DateTime.UtcNow.ToString("O");
            var payload = DiagnosticTelemetry.UpdateEvent(
                recordedAt,
                stage,
                outcome,
                code,
                manifest?.VersionDisplay.ToString(),
                manifest?.BuildNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Every call overwrites the same key, so only the latest update outcome is kept.
            await _db.SetSettingAsync(
                "telemetry.update",
                System.Text.Json.JsonSerializer.Serialize(payload),
                "Bounded update outcome telemetry for support diagnostics");
        }
        catch
        {
            // Telemetry must never contradict or block the operator-visible update result.
        }
    }

#if false // An older check-and-install flow on names the page no longer has (_pending, UpdateState, StatusKey...); nothing calls it. Its prepare -> record -> handoff -> quit core is OnInstallUpdateClicked below.
    private async Task CheckAndInstallAsync()
    {
        UpdateCheckButton.IsEnabled = false;
        UpdateInstallButton.IsEnabled = false;
        UpdateBackupNowButton.IsEnabled = false;
        UpdateProgress.IsRunning = true;
        UpdateProgress.IsVisible = true;
        try
        {
            _pending = await _updateCheck.CheckAsync();
            var decision = _pending;
            string? stage = "check";
            string? outcome = null;
            string? failureCode = null;
            if (decision.State == UpdateState.Available && decision.Manifest != null)
                await DeliverUpdateAvailableAsync(decision);

            // Reached for every Available result, even one with a null Manifest; any failure from
            // here on is reported through the check-failed message in the catch below.
            if (decision.State == UpdateState.Available)
            {
                consumeStaleWarning();
                var readiness = await _readiness.EvaluateAsync(decision.Manifest);
                if (!readiness.IsReady)
                {
                    await RecordUpdateTelemetryBestEffortAsync("readiness", readiness.Outcome.ToString(), readiness.Code, decision);
                    UpdateMessageLabel.Text = DescribeReadiness(readiness);
                    UpdateInstallButton.IsVisible = true;
                    UpdateBackupNowButton.IsVisible = readiness.Outcome == UpdateReadinessOutcome.BackupRequired;
                    return;
                }

                // This lambda's parameter shadows the outer stage variable; progress messages
                // depend only on the preparation stage reported back.
                var progress = new Progress<UpdatePreparationStage>(stage =>
                    UpdateMessageLabel.Text = DescribePreparation(stage));
                // Each step is disposed when the method returns, so a step not marked Ok or Fail
                // is closed by disposal alone when an exception escapes.
                using var updateStep = _supportEvents?.Step("update", "prepare", decision.Manifest?.VersionDisplay?.ToString());
                var preparation = await _preparation.PrepareAsync(progress);
                if (!preparation.Ok)
                {
                    updateStep?.Fail(preparation.Code);
                    await RecordUpdateTelemetryBestEffortAsync("preparation", "failed", preparation.Code, decision);
                    // Only the till-busy code gets its own message; every other preparation code
                    // shows the generic failure text.
                    UpdateMessageLabel.Text = preparation.Code == "update.till_busy"
                        ? AppResources.HuUpdateBlockedBusy
                        : AppResources.HuUpdatePreparationFailed;
                    UpdateInstallButton.IsVisible = true;
                    return;
                }
                updateStep?.Ok();

                using var handoffStep = _supportEvents?.Step("update", "handoff", decision.Manifest?.VersionDisplay?.ToString());
                // Handoff evidence is stored before the installer starts; if it cannot be stored,
                // the prepared state is rolled back and no handoff is tried.
                if (!await _updateAudit.RecordHandoffAsync(decision.Manifest, decision.KeyId))
                {
                    handoffStep?.Fail("evidence_not_stored");
                    await RecordUpdateTelemetryBestEffortAsync("handoff-evidence", "failed", "update.handoff_evidence_not_stored", decision);
                    await RollbackAndReportAsync(preparation, AppResources.HuUpdatePreparationFailed);
                    return;
                }

                // Signature verification is taken to mean a key id was recorded on the decision,
                // and user confirmation is always set to true here.
                var approval = new UpdateInstallApproval
                {
                    ManifestSignatureVerified = decision.KeyId != null,
                    IsNewerThanInstalled = decision.NewerVersionExists,
                    UserConfirmed = true,
                    SignedEnvelopeUtf8 = decision.VerifiedEnvelopeUtf8
                };
                var result = await _installer.HandOffAsync(decision.Manifest, approval,
                    ReleaseUpdateResourcesAsync);
                if (!result.Started)
                {
                    handoffStep?.Fail(result.Code);
                    await RecordUpdateTelemetryBestEffortAsync("handoff", "failed", result.Code, decision);
                    // A handoff that did not start clears the stored evidence before rollback, so
                    // the record and the till state stay in step.
                    await _updateAudit.ClearHandoffAsync();
                    await RollbackAndReportAsync(preparation,
                        result.Code == "update.installer_unsigned"
                        ? AppResources.HuUpdateInstallerUnsigned
                        : string.Format(AppResources.HuUpdateHandoffFailedFormat, result.Code));
                    return;
                }
                // Success is recorded before Quit, because nothing after Quit can be relied on to
                // run.
                handoffStep?.Ok("started");
                UpdateInstallButton.IsVisible = false;
                await RecordUpdateTelemetryBestEffortAsync("handoff", "started", result.Code, decision);
                Application.Current?.Quit();
                return;
            }

            // Only results that are not Available reach here, so telemetry is logged under the
            // "check" stage with no failure code.
            outcome = StatusKey(decision);
            await RecordUpdateTelemetryBestEffortAsync(stage, outcome, failureCode, decision);
            UpdateMessageLabel.Text = StatusText(decision);
            stampLastCheckCaption();
            UpdateRollbackButtonState();
            var hasInstall = decision.State == UpdateState.Available && decision.Manifest != null;
            UpdateInstallButton.IsVisible = hasInstall;
            // The backup button only appears for manifests with a schema version above 1.
            UpdateBackupNowButton.IsVisible = hasInstall && decision.Manifest!.SchemaVersion > 1;
        }
        catch (Exception ex)
        {
            // The check, readiness, preparation and handoff all end up here when they throw, and
            // the exception text is shown to the operator.
            UpdateMessageLabel.Text = string.Format(AppResources.HuUpdateCheckFailedFormat, ex.Message);
        }
        finally
        {
            // Buttons are re-enabled on every exit path, including the early returns after
            // readiness or preparation failures.
            UpdateCheckButton.IsEnabled = true;
            UpdateInstallButton.IsEnabled = true;
            UpdateBackupNowButton.IsEnabled = true;
            UpdateProgress.IsRunning = false;
            UpdateProgress.IsVisible = false;
        }
    }
#endif

    /// <summary>
    /// Install and restart, for the decision whose artifact was downloaded and verified: readiness is
    /// evaluated again, the till prepared, the handoff evidence recorded, the verified installer
    /// handed to the update helper, and the app quits.
    /// </summary>
    private async void OnInstallUpdateClicked(object? sender, EventArgs e)
    {
        var decision = _decision;
        if (IsPageBusy || decision?.Manifest is null || !decision.IsInstallable) return;
        UpdateInstallButton.IsEnabled = false;
        UpdateBackupNowButton.IsEnabled = false;
        try
        {
            var readiness = await _readiness.EvaluateAsync(decision.Manifest);
            if (!readiness.IsReady)
            {
                await RecordUpdateTelemetryBestEffortAsync("readiness", readiness.Outcome.ToString(), readiness.Code, decision);
                UpdateMessageLabel.Text = DescribeReadiness(readiness);
                UpdateInstallButton.IsVisible = true;
                UpdateBackupNowButton.IsVisible = readiness.Outcome == UpdateReadinessOutcome.BackupRequired;
                return;
            }

            var progress = new Progress<UpdatePreparationStage>(stage =>
                UpdateMessageLabel.Text = DescribePreparation(stage));
            using var updateStep = _supportEvents?.Step("update", "prepare", decision.Manifest.VersionDisplay.ToString());
            var preparation = await _preparation.PrepareAsync(progress);
            if (!preparation.Ok)
            {
                updateStep?.Fail(preparation.Code);
                await RecordUpdateTelemetryBestEffortAsync("preparation", "failed", preparation.Code, decision);
                UpdateMessageLabel.Text = preparation.Code == "update.till_busy"
                    ? AppResources.HuUpdateBlockedBusy
                    : AppResources.HuUpdatePreparationFailed;
                UpdateInstallButton.IsVisible = true;
                return;
            }
            updateStep?.Ok();

            using var handoffStep = _supportEvents?.Step("update", "handoff", decision.Manifest.VersionDisplay.ToString());
            if (!await _updateAudit.RecordHandoffAsync(decision.Manifest, decision.KeyId ?? ""))
            {
                handoffStep?.Fail("evidence_not_stored");
                await RecordUpdateTelemetryBestEffortAsync("handoff-evidence", "failed", "update.handoff_evidence_not_stored", decision);
                await RollbackAndReportAsync(preparation, AppResources.HuUpdatePreparationFailed);
                return;
            }

            var approval = new UpdateInstallApproval
            {
                ManifestSignatureVerified = decision.KeyId != null,
                IsNewerThanInstalled = decision.NewerVersionExists,
                UserConfirmed = true,
                SignedEnvelopeUtf8 = decision.VerifiedEnvelopeUtf8
            };
            var result = await _installer.HandOffAsync(decision.Manifest, approval, ReleaseUpdateResourcesAsync);
            if (!result.Started)
            {
                handoffStep?.Fail(result.Code);
                await RecordUpdateTelemetryBestEffortAsync("handoff", "failed", result.Code, decision);
                await _updateAudit.ClearHandoffAsync();
                await RollbackAndReportAsync(preparation,
                    result.Code == "update.installer_unsigned"
                    ? AppResources.HuUpdateInstallerUnsigned
                    : string.Format(AppResources.HuUpdateHandoffFailedFormat, result.Code));
                return;
            }
            handoffStep?.Ok("started");
            UpdateInstallButton.IsVisible = false;
            await RecordUpdateTelemetryBestEffortAsync("handoff", "started", result.Code, decision);
            Application.Current?.Quit();
        }
        catch (Exception ex)
        {
            UpdateMessageLabel.Text = string.Format(AppResources.HuUpdateCheckFailedFormat, ex.Message);
        }
        finally
        {
            UpdateInstallButton.IsEnabled = true;
            UpdateBackupNowButton.IsEnabled = true;
        }
    }
}
