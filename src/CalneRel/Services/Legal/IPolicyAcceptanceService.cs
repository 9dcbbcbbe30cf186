using CalneRel.Core.Legal;

namespace CalneRel.Services.Legal;

/// <summary>Acceptance of the in-app legal policy, kept apart from the license table.</summary>
public interface IPolicyAcceptanceService
{
    /// <summary>
    /// Both status reads check the acceptance table, which is kept apart from the license table.
    /// </summary>
    Task<PolicyAcceptanceStatus> GetStatusAsync();

    /// <summary>
    /// True while the current policy text has no recorded acceptance, so the app can hold the user
    /// at the policy screen.
    /// </summary>
    Task<bool> NeedsAcceptanceAsync();

    /// <summary>
    /// Null when no acceptance has been recorded yet.
    /// </summary>
    Task<PolicyAcceptanceRecord?> GetAcceptedAsync();

    /// <summary>Records acceptance of the current policy text against the signed-in user.</summary>
    Task<bool> AcceptAsync(int userId, string username);
}
