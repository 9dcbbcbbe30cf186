#nullable enable
using CalneRel.Models.Database;

namespace CalneRel.Services.Identity;

/// <summary>
/// Device-local session management. Wraps SecureStorage remember-me token persistence so the
/// identity orchestrator never duplicates that mechanism. AppService delegates to this interface.
/// </summary>
public interface ILocalSessionService
{
    /// <summary>Persist the remember-me token for <paramref name="userId"/> and advance their last-login timestamp.</summary>
    Task EstablishRememberMeSessionAsync(int userId, CancellationToken ct = default);

    /// <summary>Remove the stored remember-me token from this device.</summary>
    Task ClearRememberMeSessionAsync(CancellationToken ct = default);

    /// <summary>Revoke all active sessions for the user (called before an identity reset).</summary>
    Task RevokeUserSessionsAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// Attempt to restore a session from the stored remember-me token.
    /// Returns the authenticated user on success, null if no valid token exists.
    /// </summary>
    Task<User?> TryRestoreRememberMeSessionAsync(CancellationToken ct = default);
}
