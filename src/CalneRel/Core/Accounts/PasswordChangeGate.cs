/*
 * Keeps, in shared static state, whether a password change is pending, and decides which routes
 * stay open while it is. MayNavigateTo takes the flag as an argument rather than reading
 * IsBlocked.
 */
namespace CalneRel.Core.Accounts;

public static class LocalUserAccountPolicy
{
    public const bool NewLocalUserMustChangePassword = true;

    public static bool MayEnterApplication(bool mustChangePassword) => !mustChangePassword;
}

public static class PasswordChangeGate
{
    public static bool IsBlocked { get; private set; }

    public static void Require() => IsBlocked = true;

    public static void Satisfied() => IsBlocked = false;

    private static readonly string[] Allowed =
    {
        "Settings","LoginPage","SignUpPage","ForgotPasswordPage","LoadingPage",
    };

    public static bool MayNavigateTo(string route, bool blocked)
    {
        if (!blocked)
        {
            return true;
        }

        // A blank or empty route is let through even while blocked.
        if (string.IsNullOrWhiteSpace(route))
        {
            return true;
        }

        // " /LoginPage" becomes "LoginPage". The prefix test ignores case, so "settings/profile"
        // also passes.
        var name = route.Trim().TrimStart('/');

        foreach (var permitted in Allowed)
        {
            if (name.StartsWith(permitted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
