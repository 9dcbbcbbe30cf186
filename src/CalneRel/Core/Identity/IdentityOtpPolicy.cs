namespace CalneRel.Core.Identity;

/// <summary>
/// The e-mailed verification code: six digits; spaces and hyphens typed between them are dropped.
/// </summary>
public static class IdentityOtpPolicy
{
    public const int Length = 6;

    /// <summary>How long after a code is sent before another may be asked for.</summary>
    public static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);

    public static bool IsWellFormed(string? otp) => TryNormalize(otp) is not null;

    /// <summary>The six digits, or null when the text is not a well-formed code.</summary>
    public static string? TryNormalize(string? otp)
    {
        var digits = new string((otp ?? "").Where(c => c != ' ' && c != '-').ToArray());
        return digits.Length == Length && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}
