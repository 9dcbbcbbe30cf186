namespace CalneRel.Core.Audit;

using CalneRel.Models;

/// <summary>
/// The boundary of the official inspector's surface. While an official audit session is active,
/// only the listed routes may be reached and only the read-only audit commands may run; outside
/// such a session nothing is restricted here. No local role grants official access.
/// </summary>
public static class AtkInspectorAccessPolicy
{
    /// <summary>
    /// The only destinations an inspector may reach while an official audit session is active.
    /// </summary>
    private static readonly string[] AllowedRoutes =
    {
        "AtkAuditSession",
        "AuditorDashboard",
        "AtkInspectorAccessPage",
        "LoginPage",
        "LoadingPage",
    };

    /// <summary>
    /// The audit operations the read-only dashboard exposes during an official session:
    /// inspection, filtering, export, archive viewing and integrity verification.
    /// </summary>
    private static readonly string[] ReadOnlyAuditCommands =
    {
        "ApplyFilter",
        "ShowTransactionLogs",
        "ShowErrorLogs",
        "ShowSystemLogs",
        "ShowAccessLogs",
        "ShowExportTab",
        "PreviousPage",
        "NextPage",
        "ExportCurrentPeriod",
        "ExportAllData",
        "ViewArchive",
        "ExportArchive",
        "VerifyIntegrity",
    };

    /// <summary>May this route be navigated to under the given context?</summary>
    public static bool MayNavigateTo(string? route, AuditAccessContext context)
    {
        // Outside an official session every route passes, including a null or blank one.
        if (!AuditAccessContexts.IsOfficialAtkSession(context))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(route))
        {
            // Inside an official session a blank route is refused rather than treated as staying
            // on the current page.
            return false;
        }

        // Shell routes may carry leading slashes and query noise; compare on the path head.
        var head = route.Trim().TrimStart('/');
        var queryAt = head.IndexOf('?');
        if (queryAt >= 0)
        {
            head = head.Substring(0, queryAt);
        }

        foreach (var allowed in AllowedRoutes)
        {
            // The path head, without its query, must equal an allowed name exactly, so
            // "AuditorDashboard?x=1" passes while "LoginPageExtra" or nested routes do not.
            if (string.Equals(head, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// May a route enter the official audit surface? While no official session is active, the
    /// AtkAuditSession surface is refused and every other route is allowed.
    /// </summary>
    public static bool MayEnterOfficialAuditSurface(string? route, bool officialSessionActive)
    {
        if (officialSessionActive)
        {
            return true;
        }

        // Only a prefix match is checked, so a null or blank route is allowed.
        return !(route ?? "").Trim().TrimStart('/').StartsWith(
            "AtkAuditSession", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No LOCAL role grants official access: inspector rights exist only through a live official
    /// inspector session.
    /// </summary>
    public static bool LocalRoleGrantsOfficialAccess(string role) => false;

    /// <summary>
    /// Whether the audit surface may run this command. Outside an official session nothing
    /// changes; inside one, only the read-only set above passes and everything else is refused.
    /// </summary>
    public static bool MayRunAuditCommand(string command, AuditAccessContext context)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            // A blank command is refused even outside an official session, before the context is
            // checked.
            return false;
        }

        if (!AuditAccessContexts.IsOfficialAtkSession(context))
        {
            return true;
        }

        foreach (var allowed in ReadOnlyAuditCommands)
        {
            // The comparison is ordinal and case-sensitive after trimming, so "applyfilter" is
            // refused inside a session.
            if (string.Equals(allowed, command.Trim(), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
