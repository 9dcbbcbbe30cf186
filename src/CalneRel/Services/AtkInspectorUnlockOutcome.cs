namespace CalneRel.Services;

/// <summary>Result of <see cref="IAtkInspectorGate.UnlockAsync"/>.</summary>
public enum AtkInspectorUnlockOutcome
{
    Opened,
    NotConfigured,
    TooManyAttempts,
    WrongPassword,
}
