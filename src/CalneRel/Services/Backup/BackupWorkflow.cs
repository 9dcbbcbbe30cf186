/*
 * Runs one backup end to end. RunAsync creates the backup and reopens it with the passphrase as a
 * check, and an exception there skips the save. It then saves the file through ExportShareService.
 * Only a completed save writes success telemetry, the verified time and a completion notice. An
 * unfinished save or any exception takes the shared failure path instead. RecordAsync and
 * NotifyAsync swallow their own errors, so neither can change the result RunAsync returns.
 */
using System.Text.Json;
using CalneRel.Core.Backup;
using CalneRel.Core.Export;
using CalneRel.Core.Support;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;

namespace CalneRel.Services.Backup;

/// <summary>
/// Makes a backup, proves it opens with the passphrase, saves it where the user can reach it and
/// records the outcome: the <c>telemetry.backup</c> setting, the <c>backup.last_verified_utc</c>
/// preference the update readiness check reads, and a notification.
/// </summary>
public sealed class BackupWorkflow : IBackupWorkflow
{
    /// <summary>
    /// Setting that holds the latest BackupTelemetry as JSON; RecordAsync reads it and rewrites it
    /// on every run.
    /// </summary>
    private const string TelemetryKey = "telemetry.backup";

    private readonly IBackupService _backup;
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferences;
    /// <summary>
    /// Optional: when null, NotifyAsync does nothing and runs still succeed or fail the same way.
    /// </summary>
    private readonly INotificationCenter? _notifications;

    public BackupWorkflow(IBackupService backup, IDatabaseService databaseService,
        IPreferencesService preferences, INotificationCenter? notifications = null)
    {
        _backup = backup;
        _databaseService = databaseService;
        _preferences = preferences;
        _notifications = notifications;
    }

    public async Task<BackupRunOutcome> RunAsync(string passphrase, int userId)
    {
        // Taken once, so the telemetry, the preference value and the notification key all carry
        // the same instant.
        var runUtc = DateTime.UtcNow;
        string? error;
        try
        {
            var created = await _backup.CreateAsync(passphrase, userId).ConfigureAwait(false);
            // Only a backup that opens and verifies with the passphrase is saved and counted.
            BackupContainer.Open(created.Content, passphrase);
            // When the save does not complete, its Error becomes the reason and control falls
            // through to the failure path.
            var saved = await ExportShareService.SaveAsync(created.Content, created.FileName,
                ExportCategory.Archives, created.FileName).ConfigureAwait(false);
            if (saved.Saved)
            {
                await RecordAsync(previous => DiagnosticTelemetry.BackupSuccess(runUtc.ToString("O"), previous)).ConfigureAwait(false);
                // Written only on a verified, saved backup; a failed run leaves the earlier value
                // in place.
                await _preferences.SetAsync("backup.last_verified_utc", runUtc.ToString("O")).ConfigureAwait(false);
                await NotifyAsync(NotificationType.BackupCompleted, runUtc, null).ConfigureAwait(false);
                return new BackupRunOutcome { Success = true, Location = saved.Location };
            }
            error = saved.Error;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Reached after an unfinished save or any exception; error may be null if the save gave no
        // reason.
        await RecordAsync(previous => DiagnosticTelemetry.BackupFailure(runUtc.ToString("O"), error, previous)).ConfigureAwait(false);
        await NotifyAsync(NotificationType.BackupFailed, runUtc, new { reason = error }).ConfigureAwait(false);
        return new BackupRunOutcome { Success = false, Error = error };
    }

    /// <summary>Telemetry is best effort: a failure to record it never changes the outcome.</summary>
    private async Task RecordAsync(Func<BackupTelemetry?, BackupTelemetry> next)
    {
        try
        {
            var raw = await _databaseService.GetSettingAsync(TelemetryKey).ConfigureAwait(false);
            // A blank setting means no earlier record; unreadable JSON throws into the catch, so
            // this run's telemetry is skipped.
            var previous = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<BackupTelemetry>(raw);
            await _databaseService.SetSettingAsync(TelemetryKey, JsonSerializer.Serialize(next(previous))).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    private async Task NotifyAsync(NotificationType type, DateTime runUtc, object? args)
    {
        if (_notifications is null) return;
        try { await _notifications.RaiseAsync(type, CouponNotificationKeys.Backup(runUtc), args).ConfigureAwait(false); }
        catch (Exception) { }
    }
}
