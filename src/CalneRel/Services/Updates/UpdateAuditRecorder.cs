using System;
using System.Globalization;
using System.Threading.Tasks;
using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Records the installed-version-changed audit row after an update.
/// </summary>
/// <remarks>
/// Two kinds of preference are kept, both data-only:
///
/// - <c>PendingAttemptPrefKey</c> — metadata of the handoff.
/// - <c>LastSeenVersionPrefKey</c> and <c>LastSeenBuildPrefKey</c> — the last durable
///   install identity observed by this code.
///
/// Only <c>ReconcileAfterRestartAsync</c> writes the audit event, because only a
/// later start can prove that a changed installed identity is actually running.
/// When identity changed, it writes one APP_UPDATE_APPLIED row. Only after that
/// row is committed does it advance durable state and clear the pending attempt.
/// If the audit write fails, both identity and pending metadata remain for the
/// next open.
///
/// This durable last-known identity is the sole authority. The pending attempt
/// never decides that a version changed. If preferences cannot be read, the pass
/// is skipped; nothing is guessed.
///
/// Once the audit write succeeds, the attempt ID is recorded, so a later failure
/// to advance the last-seen identity does not record that same attempt twice.
/// </remarks>
public sealed class UpdateAuditRecorder : IUpdateAuditRecorder
{
    /// <summary>
    /// The preference keys are internal so other code and tests can address the same stored values;
    /// renaming one orphans whatever is already stored under the old key.
    /// </summary>
    internal const string LastSeenVersionPrefKey = "update.last_seen_version";
    internal const string LastSeenBuildPrefKey = "update.last_seen_build";
    internal const string PendingAttemptPrefKey = "update.pending_attempt";
    internal const string LastRecordedAttemptPrefKey = "update.last_recorded_attempt_id";
    private const string ModificationType = "APP_UPDATE_APPLIED";

    private readonly IUpdateStateStore _prefs;
    private readonly Func<string, string, Task> _writeAudit;
    private readonly Func<InstalledBuild> _currentBuild;

    public UpdateAuditRecorder(IUpdateStateStore prefs,
        Func<string, string, Task> writeAudit,
        Func<InstalledBuild>? currentBuild = null)
    {
        _prefs = prefs;
        _writeAudit = writeAudit;
        // Tests can inject a fixed build; production reads the running install.
        _currentBuild = currentBuild ?? InstalledBuildReader.Current;
    }

    public async Task<bool> RecordHandoffAsync(ReleaseManifestPayload payload, string keyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A fresh attempt ID per handoff lets reconciliation tell whether this exact attempt was
        // already recorded.
        var attempt = new PendingUpdateAttempt
        {
            AttemptId = Guid.NewGuid().ToString("N"),
            Version = payload.VersionDisplay.ToString(),
            Build = payload.BuildNumber.ToString(CultureInfo.InvariantCulture),
            KeyId = keyId ?? "",
            ArtifactSha256 = payload.ArtifactSha256,
            StartedUtc = DateTime.UtcNow.ToString("O"),
        };
        try
        {
            // The attempt is stored as JSON in one preference, so one write either replaces the
            // whole record or fails.
            await _prefs.SetAsync(PendingAttemptPrefKey, attempt.ToJson());
            return true;
        }
        catch (Exception)
        {
            // A false result tells the caller that no attempt is remembered, so no later row can
            // name this handoff.
            return false; // never claim an attempt we could not durably remember
        }
    }

    public async Task ClearHandoffAsync()
    {
        // Clearing writes an empty string rather than removing the key; an empty value parses as
        // no attempt.
        try { await _prefs.SetAsync(PendingAttemptPrefKey, ""); }
        catch (Exception) { }
    }

    public async Task<bool> ReconcileAfterRestartAsync()
    {
        // Never block the app from opening because its own environment can't
        // be read. Best-effort: false means no row was written.
        string currentVersion;
        string currentBuild;
        try
        {
            // If the build cannot be read, the pass ends before any preference is touched, so the
            // stored identity is still there next time.
            var built = _currentBuild();
            currentVersion = built.VersionDisplay ?? "";
            // A null build number becomes an empty string, so such an install still compares by
            // version alone.
            currentBuild = built.BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "";
        }
        catch (Exception) { return false; }

        bool firstCheck;
        string previousVersion;
        string previousBuild;
        try
        {
            previousVersion = await _prefs.GetAsync(LastSeenVersionPrefKey, "");
            previousBuild = await _prefs.GetAsync(LastSeenBuildPrefKey, "");
            // Only when both stored values are empty is this the first check; it writes no row and
            // just seeds the identity.
            firstCheck = previousVersion.Length == 0 && previousBuild.Length == 0;
        }
        catch (Exception) { return false; }

        // Ordinal comparison, so "1.2" and "1.2.0" count as different identities and a change is
        // recorded.
        var changed = !firstCheck
            && (!StringComparer.Ordinal.Equals(previousVersion, currentVersion)
                || !StringComparer.Ordinal.Equals(previousBuild, currentBuild));

        var wrote = false;
        if (changed)
        {
            // Pending metadata is deliberately not used as proof of an update.
            // It supports precise provenance only after the persistent identity
            // has itself changed. Without that change there is no event.
            var attempt = PendingUpdateAttempt.FromJson(await SafeGetAsync(PendingAttemptPrefKey));
            // The two preference reads here fail soft to empty, so an unreadable value can only
            // make provenance less precise, never stop the row.
            var lastRecordedAttempt = await SafeGetAsync(LastRecordedAttemptPrefKey);
            // This attempt's row was already committed, but advancing the identity failed last
            // time; only advance now, so no second row is written.
            if (attempt != null
                && attempt.AttemptId.Length > 0
                && StringComparer.Ordinal.Equals(attempt.AttemptId, lastRecordedAttempt))
            {
                if (await AdvanceLastSeenAsync(currentVersion, currentBuild))
                    await ClearHandoffAsync();
                // False because no row was written in this pass.
                return false;
            }

            // Provenance is attached only when the pending attempt describes the identity now
            // running; otherwise the change is reported as coming from outside this flow.
            var delivered = attempt?.Delivered(currentVersion, currentBuild) ?? false;
            var detail = delivered
                ? $"from={previousVersion}/{previousBuild}; to={currentVersion}/{currentBuild}; "
                  + $"attempt={attempt!.AttemptId}; key_id={attempt.KeyId}; "
                  + $"artifact_sha256={attempt.ArtifactSha256}"
                : $"from={previousVersion}/{previousBuild}; to={currentVersion}/{currentBuild}; "
                  + "source=outside this application's update flow";
            try
            {
                await _writeAudit(ModificationType, detail);
                wrote = true;
            }
            catch (Exception)
            {
                // Returning before advancing is what makes the retry happen: the old identity
                // still differs from the running one at the next launch.
                return false; // store left untouched; next launch retries the same row
            }
            if (delivered)
            {
                // Recorded before advancing the identity, so if the advance fails, the duplicate
                // check above catches the same attempt next launch.
                try { await _prefs.SetAsync(LastRecordedAttemptPrefKey, attempt!.AttemptId); }
                catch (Exception) { }
            }
        }

        // Runs on every pass, including the first check, so the identity is seeded; pending
        // metadata is cleared only after a real change.
        if (await AdvanceLastSeenAsync(currentVersion, currentBuild) && changed)
            await ClearHandoffAsync();
        return wrote;
    }

    private async Task<bool> AdvanceLastSeenAsync(string version, string build)
    {
        try
        {
            await _prefs.SetAsync(LastSeenVersionPrefKey, version);
            await _prefs.SetAsync(LastSeenBuildPrefKey, build);
            return true;
        }
        catch (Exception) { return false; }
    }

    private async Task<string> SafeGetAsync(string key)
    {
        // Any read failure counts as empty, which parses as no attempt and matches no recorded ID.
        try { return await _prefs.GetAsync(key, ""); }
        catch { return ""; }
    }
}
