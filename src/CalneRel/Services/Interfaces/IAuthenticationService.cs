using CalneRel.Core.Identity;
using CalneRel.Models.Database;

namespace CalneRel.Services.Interfaces;

public interface IAuthenticationService
{
    /// <summary>
    /// No member here takes a cancellation token. The first-admin and reset methods return
    /// (Proceed, FailureReason), so read FailureReason when Proceed is false. LoginAsync defaults
    /// rememberMe to false, and RegisterUserAsync defaults role to "User".
    /// </summary>
    Task<AppStartupState> EvaluateStartupStateAsync();

    /// <summary>
    /// Authenticate user with username and password
    /// </summary>
    Task<bool> LoginAsync(string username, string password, bool rememberMe = false);

    /// <summary>
    /// Logout current user session
    /// </summary>
    Task<bool> LogoutAsync();

    /// <summary>
    /// Check if current user is authenticated
    /// </summary>
    Task<bool> IsAuthenticatedAsync();

    /// <summary>
    /// Get current logged-in user
    /// </summary>
    Task<User?> GetCurrentUserAsync();

    /// <summary>
    /// Change password for current user
    /// </summary>
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword);

    /// <summary>
    /// Verify that current user is administrator (for administrative actions)
    /// </summary>
    Task<User?> VerifyAdministratorAsync(string username, string password);

    /// <summary>
    /// Register new user (requires valid license)
    /// </summary>
    Task<bool> RegisterUserAsync(string username, string password, string fullName, string role = "User");

    /// <summary>
    /// Get all active users
    /// </summary>
    Task<List<User>> GetAllUsersAsync();

    /// <summary>
    /// First app run / no persisted identity — explicit, not inferred from tenant alone.
    /// </summary>
    Task<bool> IsFirstRunAsync();

    /// <summary>True when the installation has no honest owner yet and may present first-run choice.</summary>
    Task<bool> NeedsInitialSetupAsync();

    /// <summary>
    /// Cloud-disabled fallback: create first administrator locally.
    /// </summary>
    Task<(bool Proceed, string FailureReason)> SignUpFirstAdminAsync(string username, string password, string fullName);

    /// <summary>Create first admin from a verified Cloud enrollment grant. Grant fields only — no local claims.</summary>
    Task<(bool Proceed, string FailureReason)> SignUpFirstAdminFromCloudGrantAsync(string username, string password, string fullName, IdentityGrantClaims grant);

    /// <summary>Update password hash(es) from a verified Cloud reset grant. Revokes sessions.</summary>
    Task<(bool Proceed, string FailureReason)> ApplyCloudPasswordResetGrantAsync(IdentityGrantClaims grant, string newPassword);

    /// <summary>
    /// Plain property. SignUpFirstAdminAsync is the path described for when Cloud identity is off,
    /// and the grant-based sign-up is the Cloud one.
    /// </summary>
    bool IsCloudIdentityEnabled { get; }
}
