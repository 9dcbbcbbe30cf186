using Microsoft.Maui.Dispatching;
using CalneRel.Core.Audit;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Gate for official ATK access: a password unlock opens a door, a validated purpose turns it into
/// a session, and EndAsync clears both. All state is in memory, so a restart drops any access.
/// </summary>
public sealed class AtkInspectorGate : IAtkInspectorGate
{
    private readonly AtkInspectorRuntimeOptions _options;
    private readonly IAuditAccessGate _accessGate;
    private readonly IAuditService _audit;
    private readonly ITimeService _time;

    private readonly IPreferencesService _preferences;
    private int _failedAttempts;
    private DateTime? _lockedUntilUtc;
    private DateTime? _unlockedAtUtc;
    private int? _accessSessionId;
    private IDispatcherTimer? _expiryTimer;

    /// <summary>
    /// Five wrong passwords in a row set a 60-second cooldown, after which the counter starts from
    /// zero again.
    /// </summary>
    private const int AttemptsBeforeCooldown = 5;
    private const int CooldownSeconds = 60;

    public AtkInspectorGate(AtkInspectorRuntimeOptions options, IAuditAccessGate accessGate,
        IAuditService audit, ITimeService time, IPreferencesService preferences)
    {
        _options = options;
        _accessGate = accessGate;
        _audit = audit;
        _time = time;
        _preferences = preferences;
    }

    public bool IsConfigured => _options.IsConfigured;

    public AtkInspectorSession? Session { get; private set; }

    // Raised by EndAsync whenever the official access ends, so the control
    // form can close itself.
    public event EventHandler<string>? SessionEnded;

    // True while the session is active, or, before a session has begun, while
    // the unlocked door is still open.
    public bool IsOfficialAccessInProgress =>
        Session is not null
            ? Session.IsActiveAt(_time.NowUtc)
            : _unlockedAtUtc.HasValue && AtkInspectorSession.DoorIsOpenAt(_unlockedAtUtc.Value, _time.NowUtc);

    // True while either the unlocked door or a session exists.
    public bool HasOfficialPrincipal => _unlockedAtUtc.HasValue || Session is not null;

    // A principal is still present but its access is no longer in progress.
    public bool IsExpiring =>
        HasOfficialPrincipal && !IsOfficialAccessInProgress;

    public async Task<AtkInspectorUnlockOutcome> UnlockAsync(string attempt)
    {
        var now = _time.NowUtc;
        // Refused attempts during the cooldown never reach the verifier and do not add to the
        // failure count.
        if (_lockedUntilUtc is { } lockedUntil && now < lockedUntil)
        {
            await RecordAsync("ATK_INSPECTOR_ACCESS_THROTTLED", "attempt refused: cooldown active");
            return AtkInspectorUnlockOutcome.TooManyAttempts;
        }

        if (!_options.IsConfigured)
        {
            await RecordAsync("ATK_INSPECTOR_ACCESS_UNCONFIGURED", "attempt refused: this build carries no official ATK verifier");
            return AtkInspectorUnlockOutcome.NotConfigured;
        }

        // The null-forgiving operator relies on IsConfigured having been checked just above.
        if (!AtkInspectorVerifier.Verify(attempt, _options.Verifier!))
        {
            _failedAttempts++;
            if (_failedAttempts >= AttemptsBeforeCooldown)
            {
                _lockedUntilUtc = now.AddSeconds(CooldownSeconds);
                // The count resets when the cooldown is set, so after it ends another five
                // failures are needed before the next one.
                _failedAttempts = 0;
            }
            await RecordAsync("ATK_INSPECTOR_ACCESS_FAILED", "official ATK access attempt refused");
            return AtkInspectorUnlockOutcome.WrongPassword;
        }

        // A correct password clears both the failure count and any cooldown.
        _failedAttempts = 0;
        _lockedUntilUtc = null;
        _unlockedAtUtc = now;
        // Without an available dispatcher no timer starts, and expiry then only takes effect when
        // IsOfficialAccessInProgress is read.
        StartExpiryWatch();
        await RecordAsync("ATK_INSPECTOR_ACCESS_UNLOCKED", "official ATK access credential accepted; awaiting the control form");
        return AtkInspectorUnlockOutcome.Opened;
    }

    public async Task<bool> BeginSessionAsync(AtkInspectorPurpose purpose)
    {
        // A session needs an open door and a valid purpose; the door's age is not checked here.
        if (_unlockedAtUtc is null || !purpose.Validate().Ok) return false;

        // Durable audit writes go through IAuditAccessGate; AuditAccessGate is
        // the database-backed implementation.
        var form = new AuditorPurposeForm
        {
            AuditorName = purpose.InspectorName,
            EmployeeId = purpose.EmployeeId,
            Institution = purpose.Institution,
            ControlNumber = purpose.ControlNumber,
            Purpose = purpose.Purpose
        };
        _accessSessionId = await _accessGate.BeginSessionAsync(form);
        // If the durable row could not be created, no in-memory session is created either.
        if (_accessSessionId is null) return false;

        Session = AtkInspectorSession.Start(purpose, _time.NowUtc);
        return true;
    }

    public async Task EndAsync(string reason)
    {
        // Calling this twice is harmless, because the second call finds no principal and returns.
        if (_unlockedAtUtc is null && Session is null) return;
        StopExpiryWatch();
        // The id is copied before the fields are cleared, so the durable close can still target
        // the right row.
        var sessionId = _accessSessionId;
        Session?.End(_time.NowUtc);
        // In-memory state is cleared before any await, so the official capability is gone even if
        // the writes below fail.
        Session = null;
        _unlockedAtUtc = null;
        _accessSessionId = null;

        // Notify subscribers before the IO-bound audit writes.
        AnnounceSessionEnded(reason);

        bool recorded = true;
        if (sessionId is not null)
        {
            try { await _accessGate.EndSessionAsync(sessionId.Value, reason); }
            catch (Exception) { recorded = false; }
        }
        // A failure in either write counts as unrecorded, but the end is only remembered when a
        // durable session id exists.
        if (!await TryRecordAsync("ATK_INSPECTOR_ACCESS_END", $"official ATK access ended: {reason}")) recorded = false;
        if (!recorded && sessionId is not null)
            await RememberUnwrittenEndAsync(sessionId.Value, reason);
    }

    private void AnnounceSessionEnded(string reason)
    {
        // Subscriber exceptions are swallowed so the audit writes below still run.
        try { SessionEnded?.Invoke(this, reason); }
        catch (Exception) { /* a subscriber must not break the security path */ }
    }

    // If the close record could not be written when the session ended,
    // remember which session it was so startup can settle it.
    private async Task RememberUnwrittenEndAsync(int sessionId, string reason)
    {
        try
        {
            // Stored as "id|reason|ISO-8601 UTC time"; a reason containing '|' shifts the fields
            // that recovery reads.
            await _preferences.SetAsync(
                "atk.inspector.pending_end",
                $"{sessionId}|{reason}|{_time.NowUtc:O}");
        }
        catch (Exception) { /* best effort; startup recovery covers the worst case */ }
    }

    // Polls every 20 seconds and ends the access once the principal is
    // still present but no longer in progress.
    private void StartExpiryWatch()
    {
        // Only one timer runs at a time; a second unlock reuses the timer that is already running.
        if (_expiryTimer is not null) return;
        try
        {
            var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            _expiryTimer = dispatcher.CreateTimer();
            _expiryTimer.Interval = TimeSpan.FromSeconds(20);
            _expiryTimer.IsRepeating = true;
            _expiryTimer.Tick += (_, _) =>
            {
                // The timer stops itself once EndAsync or something else has cleared the
                // principal.
                if (!HasOfficialPrincipal) { StopExpiryWatch(); return; }

                if (!IsExpiring) return; // still in progress
                // The watch stops before EndAsync starts, so a later tick cannot begin a second
                // end.
                StopExpiryWatch();
                _ = EndAsync("TimedOut");
            };
            _expiryTimer.Start();
        }
        catch (Exception) { /* no timer available */ }
    }

    private void StopExpiryWatch()
    {
        try { _expiryTimer?.Stop(); } catch { }
        _expiryTimer = null;
    }

    public void Touch()
    {
        if (Session is null) return;
        var now = _time.NowUtc;
        // An expired session is not extended; only one that is still active gets its activity time
        // refreshed.
        if (!Session.IsActiveAt(now)) return;
        Session.Touch(now);
    }

    /// <summary>
    /// Same as TryRecordAsync, but the result is discarded where a failed log need not change the
    /// outcome.
    /// </summary>
    private async Task RecordAsync(string type, string details) =>
        await TryRecordAsync(type, details);

    private async Task<bool> TryRecordAsync(string type, string details)
    {
        try
        {
            await _audit.LogSystemModificationAsync(type, details, "ATK", _time.NowLocal);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
