namespace CalneRel.Services;

/// <summary>
/// Outcome of a secure-storage read. <see cref="Missing"/> means the value was never stored;
/// <see cref="Unreadable"/> means a value exists but the platform store refused to return it.
/// </summary>
public enum SecureReadOutcome
{
    /// <summary>
    /// Found is the only outcome that carries a non-null Value.
    /// </summary>
    Found,
    Missing,
    Unreadable,
}

/// <summary>
/// A read result that keeps missing and unreadable values apart.
/// </summary>
public readonly record struct SecureReadResult(SecureReadOutcome Outcome, string? Value)
{
    /// <summary>
    /// Use these factories so Value is null exactly when the outcome is Missing or Unreadable.
    /// </summary>
    public static SecureReadResult Found(string value) => new(SecureReadOutcome.Found, value);
    public static SecureReadResult Missing() => new(SecureReadOutcome.Missing, null);
    public static SecureReadResult Unreadable() => new(SecureReadOutcome.Unreadable, null);
}
