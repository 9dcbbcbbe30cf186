namespace CalneRel.Core.Audit;

/// <summary>
/// An inspector session with its timing rules: it ends after 15 minutes without activity or
/// 120 minutes after it started; the activity door locks after 5 minutes.
/// </summary>
public sealed class AtkInspectorSession
{
    /// <summary>Inactivity timeout of the session, in minutes.</summary>
    public const int TimeoutMinutes = 15;

    /// <summary>Activity door lock: after this long the inspector view locks.</summary>
    public const int DoorTimeoutMinutes = 5;

    /// <summary>Interval, in seconds, at which session expiry is checked.</summary>
    public const int ExpiryCheckSeconds = 20;

    /// <summary>Maximum lifetime of a session, in minutes.</summary>
    public const int MaximumMinutes = 120;

    /// <summary>True while the door-lock window since the unlock time has not elapsed.</summary>
    public static bool DoorIsOpenAt(DateTime unlockedAtUtc, DateTime nowUtc)
        => nowUtc < unlockedAtUtc.AddMinutes(DoorTimeoutMinutes);

    public static AtkInspectorSession Start(AtkInspectorPurpose purpose, DateTime nowUtc)
    {
        var (ok, code) = purpose.Validate();
        if (!ok)
        {
            // A session is never created from an invalid form; the message carries the first
            // failing code.
            throw new InvalidOperationException("The inspector form is incomplete: " + code);
        }

        return new AtkInspectorSession(purpose, nowUtc);
    }

    private AtkInspectorSession(AtkInspectorPurpose purpose, DateTime startedUtc)
    {
        Purpose = purpose;
        StartedUtc = startedUtc;
        // The inactivity clock starts at creation, so an untouched session expires 15 minutes
        // after its start.
        LastActivityUtc = startedUtc;
    }

    public AtkInspectorPurpose Purpose { get; }
    public DateTime StartedUtc { get; }
    public DateTime LastActivityUtc { get; private set; }
    public DateTime? EndedUtc { get; private set; }

    /// <summary>Open until ended, released for inactivity, or past its maximum lifetime.</summary>
    public bool IsActiveAt(DateTime nowUtc)
    {
        if (EndedUtc != null)
        {
            return false;
        }

        // The 120-minute cap applies however recent the activity was; at exactly 120 minutes the
        // session is already inactive.
        if (nowUtc >= StartedUtc.AddMinutes(MaximumMinutes))
        {
            return false;
        }

        // Strict comparison: with the last activity at 10:00 the session is active at 10:14:59 and
        // inactive at 10:15.
        return nowUtc < LastActivityUtc.AddMinutes(TimeoutMinutes);
    }

    /// <summary>Activity evidence: the person is present. No-op once the session has ended.</summary>
    public void Touch(DateTime nowUtc)
    {
        // An expired session cannot be revived by later activity.
        if (!IsActiveAt(nowUtc))
        {
            return;
        }

        LastActivityUtc = nowUtc;
    }

    public void End(DateTime nowUtc)
    {
        // Only the first end time is kept; later calls do not move it.
        EndedUtc ??= nowUtc;
    }
}
