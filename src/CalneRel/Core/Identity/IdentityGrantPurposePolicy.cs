namespace CalneRel.Core.Identity;

/// <summary>
/// A grant is applied only for the purpose it was issued for.
/// </summary>
public static class IdentityGrantPurposePolicy
{
    /// <summary>Null when the purposes match (ordinal); otherwise the failure code.</summary>
    public static string? Reject(string? actual, string expected) =>
        string.Equals(actual, expected, StringComparison.Ordinal) ? null : "identity.wrong_grant_purpose";
}
