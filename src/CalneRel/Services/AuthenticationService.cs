/*
 * Signs local users in and out, registers them, and creates the first administrator, either from a
 * typed password or from a Cloud identity grant. The signed-in user is held in _currentUser.
 * SetCurrentUserAsync and LogoutAsync keep the preferences in step with it, and
 * IsAuthenticatedAsync can refill it from a remember-me session in a new process.
 * GetCurrentUserAsync reads that user again from the database on each call. Creating the first
 * admin locally takes _userMutationLock, and the same lock is handed to each grant applier, so the
 * local and Cloud flows share one gate.
 */
using CalneRel.Core.Accounts;
using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Services.Identity;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;

namespace CalneRel.Services;

/// <summary>
/// Local accounts over the application database: the signed-in user is held for the process and
/// mirrored in the preferences CurrentUserId/CurrentUsername/IsAuthenticated; remember-me goes
/// through <see cref="ILocalSessionService"/>, and the Cloud grants are applied locally by
/// <see cref="IdentityGrantLocalApplier"/>.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IDatabaseService _db;
    private readonly IPreferencesService _prefs;
    private readonly ILocalSessionService _sessions;
    private readonly ISqliteConnectionProvider _sqlite;
    private readonly IPlanetIdentityOrchestrator _identity;
    private readonly IAuditService _audit;
    private readonly ILicenseService _license;
    /// <summary>
    /// Single-permit lock, one per service instance, also passed to every IdentityGrantLocalApplier
    /// built here so grant-driven changes can serialize with the first-admin check and create.
    /// </summary>
    private readonly SemaphoreSlim _userMutationLock = new(1, 1);
    /// <summary>
    /// Null means nobody is signed in within this process, though IsAuthenticatedAsync may still
    /// restore a user from a remember-me session.
    /// </summary>
    private User? _currentUser;

    public AuthenticationService(
        IDatabaseService db,
        IPreferencesService prefs,
        ILocalSessionService sessions,
        ISqliteConnectionProvider sqlite,
        IPlanetIdentityOrchestrator identity,
        IAuditService audit,
        ILicenseService license)
    {
        _db = db;
        _prefs = prefs;
        _sessions = sessions;
        _sqlite = sqlite;
        _identity = identity;
        _audit = audit;
        _license = license;
    }

    public bool IsCloudIdentityEnabled => _identity.CloudIdentityEnabled;

    /// <summary>
    /// The database is checked before the user count because counting needs it open; an empty user
    /// table sends the app to initial setup.
    /// </summary>
    public async Task<AppStartupState> EvaluateStartupStateAsync()
    {
        // Opening the database creates it on a first run; only a database that cannot be opened
        // or created is unavailable.
        if (!await _db.IsDatabaseInitializedAsync())
            return AppStartupState.DatabaseUnavailable;
        return await NeedsInitialSetupAsync() ? AppStartupState.NeedsInitialSetup : AppStartupState.Ready;
    }

    /// <summary>
    /// True only when the database reports zero users.
    /// </summary>
    public async Task<bool> IsFirstRunAsync() => await _db.GetTotalUserCountAsync() == 0;

    public async Task<bool> NeedsInitialSetupAsync() => await _db.GetTotalUserCountAsync() == 0;

    public async Task<bool> LoginAsync(string username, string password, bool rememberMe = false)
    {
        // A null username becomes empty and surrounding spaces are trimmed, so " admin " signs in
        // as "admin"; an empty name or password fails before anything is audited.
        var name = username?.Trim() ?? "";
        if (name.Length == 0 || string.IsNullOrEmpty(password))
            return false;

        // Only an active user with a matching password validates.
        if (!await _db.ValidatePasswordAsync(name, password))
        {
            // Failed attempts are audited under the trimmed name as typed.
            await _audit.LogLoginAsync(name, DateTime.Now, false);
            return false;
        }

        var user = await _db.GetUserByUsernameAsync(name);
        if (user is null)
            return false;

        // The sign-in time is saved before the user is made current, so the held copy already
        // carries it.
        user.LastLoginDate = DateTime.Now;
        await _db.UpdateUserAsync(user);
        await SetCurrentUserAsync(user);

        // Remember-me is opt-in; signing in without it drops any token an earlier sign-in left.
        if (rememberMe)
            await _sessions.EstablishRememberMeSessionAsync(user.Id);
        else
            await _sessions.ClearRememberMeSessionAsync();

        await _audit.LogLoginAsync(user.Username, DateTime.Now, true);
        return true;
    }

    public async Task<bool> LogoutAsync()
    {
        // The user is captured before clearing so the logout audit still has a name; with nobody
        // signed in, the session and preferences are still reset but no logout is audited.
        var user = _currentUser;
        _currentUser = null;
        await _sessions.ClearRememberMeSessionAsync();
        await _prefs.SetAsync("IsAuthenticated", false);
        await _prefs.SetAsync("CurrentUserId", 0);
        await _prefs.SetAsync("CurrentUsername", "");
        // The forced password change belongs to the user who signed out.
        PasswordChangeGate.Satisfied();
        if (user is not null)
            await _audit.LogLogoutAsync(user.Username, DateTime.Now);
        return true;
    }

    public async Task<bool> IsAuthenticatedAsync()
    {
        // A held user counts as signed in without asking the database; GetCurrentUserAsync is the
        // call that notices a deactivation.
        if (_currentUser is not null)
            return true;

        // A new process is signed in only through a stored remember-me session.
        var restored = await _sessions.TryRestoreRememberMeSessionAsync();
        if (restored is null)
            return false;
        // The restored user becomes current, but the preferences are not rewritten here.
        _currentUser = restored;
        return true;
    }

    /// <summary>
    /// Read again from the database on each call, so a rename, a cleared forced change or a
    /// deactivation shows at once; a deactivated user is no longer signed in.
    /// </summary>
    public async Task<User?> GetCurrentUserAsync()
    {
        if (_currentUser is null)
            return null;
        var user = await _db.GetUserByIdAsync(_currentUser.Id);
        if (user is null || !user.IsActive)
            return null;
        _currentUser = user;
        return user;
    }

    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Going through GetCurrentUserAsync means a deactivated or deleted user cannot change a
        // password; the current password is checked before the new one's policy, and every failure
        // returns plain false.
        var user = await GetCurrentUserAsync();
        if (user is null || !await _db.ValidatePasswordAsync(user.Username, currentPassword))
            return false;
        if (!PasswordPolicy.Validate(newPassword).Ok)
            return false;
        return await _db.UpdatePasswordAsync(user.Id, newPassword);
    }

    public async Task<User?> VerifyAdministratorAsync(string username, string password)
    {
        // Verifies only: the current user and preferences are left alone, so an admin can confirm
        // over someone else's session; unknown names, wrong passwords and non-admins all yield
        // null.
        if (string.IsNullOrWhiteSpace(username) || !await _db.ValidatePasswordAsync(username, password))
            return null;
        var user = await _db.GetUserByUsernameAsync(username);
        return RolePolicy.IsAdmin(user) ? user : null;
    }

    public async Task<bool> RegisterUserAsync(string username, string password, string fullName, string role = "User")
    {
        // A verified license is required before any input check, so without one every registration
        // returns false.
        var status = await _license.GetStatusAsync();
        if (!status.HasVerifiedLicense)
            return false;
        if (string.IsNullOrWhiteSpace(username) || !PasswordPolicy.Validate(password).Ok)
            return false;

        // The role is stored as given, the username trimmed, and LastLoginDate stays
        // DateTime.MinValue until LoginAsync sets it.
        return await _db.CreateUserAsync(new User
        {
            Username = username.Trim(),
            FullName = fullName?.Trim() ?? "",
            Role = role,
            CreatedDate = DateTime.Now,
            LastLoginDate = DateTime.MinValue,
            IsActive = true,
            IsFirstAccount = false,
            MustChangePassword = LocalUserAccountPolicy.NewLocalUserMustChangePassword,
        }, password);
    }

    public Task<List<User>> GetAllUsersAsync() => _db.GetAllUsersAsync();

    /// <summary>
    /// Input is checked before the lock is taken; failures here return display strings, unlike the
    /// Cloud variant's identity codes.
    /// </summary>
    public async Task<(bool Proceed, string FailureReason)> SignUpFirstAdminAsync(string username, string password, string fullName)
    {
        var name = username?.Trim() ?? "";
        if (name.Length == 0 || string.IsNullOrWhiteSpace(fullName))
            return (false, Resources.Strings.AppResources.SignUpValidationMsg);
        var (pwOk, pwError) = PasswordPolicy.Validate(password);
        if (!pwOk)
            return (false, pwError);

        var user = new User
        {
            Username = name,
            FullName = fullName.Trim(),
            Role = "Admin",
            CreatedDate = DateTime.Now,
            LastLoginDate = DateTime.Now,
            IsActive = true,
            IsFirstAccount = true,
            MustChangePassword = false,
        };

        // Count and create run under the lock so two concurrent sign-ups cannot both see zero
        // users and both create an admin.
        await _userMutationLock.WaitAsync();
        try
        {
            if (await _db.GetTotalUserCountAsync() > 0)
                return (false, "Setup already completed.");
            if (!await _db.CreateUserAsync(user, password))
                return (false, Resources.Strings.AppResources.CreateUserFailedMsg);
        }
        finally
        {
            _userMutationLock.Release();
        }

        // Signing in and the change-log entry follow outside the lock, once the user exists; the
        // entry names the new user as its own actor.
        await SetCurrentUserAsync(user);
        await _db.LogActionAsync("Users", "USER_CREATED", user.Id.ToString(), null,
            new { user.Username, user.FullName, user.Role, FirstAccount = true }, user.Id);
        return (true, "");
    }

    public async Task<(bool Proceed, string FailureReason)> SignUpFirstAdminFromCloudGrantAsync(
        string username, string password, string fullName, IdentityGrantClaims grant)
    {
        // This flow returns identity error codes; the password check is left to the applier, which
        // is given the policy as its validator.
        var name = username?.Trim() ?? "";
        if (name.Length == 0 || string.IsNullOrWhiteSpace(fullName))
            return (false, "identity.invalid_request");

        var user = new User
        {
            Username = name,
            FullName = fullName.Trim(),
            Role = "Admin",
            CreatedDate = DateTime.Now,
            LastLoginDate = DateTime.Now,
            IsActive = true,
            IsFirstAccount = true,
            MustChangePassword = false,
            EmailNormalized = grant.EmailNormalized,
            EmailVerifiedAtUtc = DateTime.UtcNow,
            PlanetAccountId = grant.PlanetAccountId,
        };

        // The applier creates the user with the grant and shared lock; on failure its error is
        // passed through and nobody is signed in.
        var (ok, error) = await Applier().CreateFirstAdminAsync(user, password, grant);
        if (!ok)
            return (false, error);

        await SetCurrentUserAsync(user);
        // The grant is consumed locally with the user; the server is told through the outbox.
        await _identity.NotifyServerGrantConsumedAsync(grant);
        return (true, "");
    }

    public async Task<(bool Proceed, string FailureReason)> ApplyCloudPasswordResetGrantAsync(IdentityGrantClaims grant, string newPassword)
    {
        // A reset signs nobody in; the server is notified only after the local change succeeded.
        var (ok, error) = await Applier().ApplyPasswordResetAsync(grant, newPassword);
        if (!ok)
            return (false, error);
        await _identity.NotifyServerGrantConsumedAsync(grant);
        return (true, "");
    }

    /// <summary>
    /// A fresh applier per call over a provider connection, given the same salt and hash functions
    /// as DatabaseService plus the username lookup, so passwords it stores match those created
    /// here.
    /// </summary>
    private IdentityGrantLocalApplier Applier() => new(
        _sqlite.GetConnection(),
        _userMutationLock,
        DatabaseService.NewSalt,
        DatabaseService.HashPassword,
        _db.GetUserByUsernameAsync,
        // The cloud flows' callers read identity error codes, so the policy's refusal is one.
        pw => PasswordPolicy.Validate(pw).Ok ? (true, "") : (false, "identity.invalid_request"));

    /// <summary>
    /// Holds the user and mirrors id, name, the signed-in flag and a local LoginTime into
    /// preferences; callers make a user current only after the database accepted or returned it.
    /// </summary>
    private async Task SetCurrentUserAsync(User user)
    {
        _currentUser = user;
        await _prefs.SetAsync("CurrentUserId", user.Id);
        await _prefs.SetAsync("CurrentUsername", user.Username);
        await _prefs.SetAsync("IsAuthenticated", true);
        await _prefs.SetAsync("LoginTime", DateTime.Now);
    }
}
