using CalneRel.Core.Identity;
using CalneRel.Models.Database;

namespace CalneRel.Services.Identity;

/// <summary>
/// Owner of the local side effects for an inbound, server-verified grant:
///
/// <list type="bullet">
///   <item><description><b>admin-enrollment</b> — create the first local administrator (<see cref="User"/>),
///     record the setup claim and the consumed grant in the same transaction.</description></item>
///   <item><description><b>password-reset</b> — set the local credential hash, <b>increment the local
///     session epoch</b> and <b>revoke existing persistent sessions</b> in the same transaction, together
///     with the consumed-grant record.</description></item>
/// </list>
/// </summary>
public sealed class IdentityGrantLocalApplier
{
    private readonly SQLite.SQLiteAsyncConnection _db;
    /// <summary>
    /// Shared lock that serialises user changes; every path that takes it releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim _userMutationLock;
    private readonly Func<string> _newSalt;
    private readonly Func<string, string, string> _hashPassword;
    private readonly Func<string, Task<User?>> _findUserByUsername;
    private readonly Func<string, (bool success, string error)> _validatePassword;

    public IdentityGrantLocalApplier(
        SQLite.SQLiteAsyncConnection db,
        SemaphoreSlim userMutationLock,
        Func<string> newSalt,
        Func<string, string, string> hashPassword,
        Func<string, Task<User?>> findUserByUsername,
        Func<string, (bool success, string error)> validatePassword)
    {
        _db = db;
        _userMutationLock = userMutationLock;
        _newSalt = newSalt;
        _hashPassword = hashPassword;
        _findUserByUsername = findUserByUsername;
        _validatePassword = validatePassword;
    }

    /// <summary>
    /// Create the first local administrator for an admin-enrollment grant, consuming the grant in
    /// the SAME transaction as user creation. If creation fails, no user exists and no grant is consumed.
    /// </summary>
    public async Task<(bool success, string error)> CreateFirstAdminAsync(
        User user,
        string password,
        IdentityGrantClaims grant)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(grant);
        if (string.IsNullOrWhiteSpace(grant.Jti))
            return (false, "identity.invalid_grant");

        // A grant issued for another purpose is refused before any password work or locking.
        var purposeReject = IdentityGrantPurposePolicy.Reject(grant.Purpose, "admin-enrollment");
        if (purposeReject is not null)
            return (false, purposeReject);

        var (pwOk, pwError) = _validatePassword(password);
        if (!pwOk)
            return (false, pwError);

        // Checks and writes run under the lock so two local enrolments cannot both see an empty
        // user table.
        await _userMutationLock.WaitAsync();
        try
        {
            // Only a database with no users may get a first administrator.
            var count = await _db.Table<User>().CountAsync();
            if (count > 0)
                return (false, "Setup already completed.");

            // Fast path: known-replayed jti is rejected before the INSERT.
            var existing = await _db.Table<ConsumedIdentityGrant>().Where(g => g.Jti == grant.Jti).FirstOrDefaultAsync();
            if (existing is not null)
                return (false, "identity.replay_grant");

            // Hashing happens before the transaction so it stays short; the user object is changed
            // even if the insert later fails.
            var salt = _newSalt();
            user.PasswordHash = _hashPassword(password, salt);
            user.Salt = salt;

            // The claim, user and consumed-grant rows are all written or none are.
            await _db.RunInTransactionAsync(conn =>
            {
                // ClaimKey is the PK: the first admin-enrollment claim wins, every later one fails the
                // INSERT below and the whole transaction rolls back.
                conn.Insert(new IdentitySetupClaim
                {
                    ClaimKey = "planet.identity.setup.first-admin.v1",
                    Jti = grant.Jti,
                    LocalUsername = grant.LocalUsername ?? "",
                    ClaimedAtUtc = DateTime.UtcNow,
                });
                // If the user insert fails here, the setup claim insert above is rolled back as
                // well.
                conn.Insert(user);
                conn.Insert(NewConsumedRow(grant));
            });

            return (true, null);
        }
        catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
        {
            // Either the grant was already consumed (replay) or another setup claim won the race.
            var durable = await _db.Table<ConsumedIdentityGrant>().Where(g => g.Jti == grant.Jti).FirstOrDefaultAsync();
            return (false, durable is not null ? "identity.replay_grant" : AdminClaimDenied);
        }
        catch (Exception ex)
        {
            // Any other failure returns the exception message as the error text.
            return (false, ex.Message);
        }
        finally
        {
            _userMutationLock.Release();
        }
    }

    /// <summary>
    /// Apply a server-verified password-reset grant LOCALLY: set the credential hash, increment the
    /// local session epoch, and revoke existing persistent sessions.
    /// </summary>
    public async Task<(bool success, string error)> ApplyPasswordResetAsync(IdentityGrantClaims grant, string newPassword)
    {
        ArgumentNullException.ThrowIfNull(grant);
        if (string.IsNullOrWhiteSpace(grant.Jti))
            return (false, "identity.invalid_grant");

        var purposeReject = IdentityGrantPurposePolicy.Reject(grant.Purpose, "password-reset");
        if (purposeReject is not null)
            return (false, purposeReject);

        var (pwOk, pwError) = _validatePassword(newPassword);
        if (!pwOk)
            return (false, pwError);

        // The same lock as enrolment, so a reset never interleaves with user creation.
        await _userMutationLock.WaitAsync();
        try
        {
            // Fast path: known-replayed jti returns before touching the user row. The PK on the
            // consumed-grant insert below catches a concurrent duplicate.
            var existing = await _db.Table<ConsumedIdentityGrant>().Where(g => g.Jti == grant.Jti).FirstOrDefaultAsync();
            if (existing is not null)
                return (false, "identity.replay_grant");

            // An unknown or deactivated user is refused with the same code.
            var user = await _findUserByUsername(grant.LocalUsername);
            if (user is null || !user.IsActive)
                return (false, "identity.wrong_user");

            // When the grant carries an account binding, the matched local account must be the same account.
            if (!string.IsNullOrWhiteSpace(grant.PlanetAccountId)
                && !string.Equals(user.PlanetAccountId, grant.PlanetAccountId, StringComparison.Ordinal))
            {
                return (false, "identity.wrong_account");
            }

            // New credential + local session epoch increment in one transaction so a stale
            // persistent Remember Me session cannot survive the reset.
            var newSalt = _newSalt();
            var newHash = _hashPassword(newPassword, newSalt);

            var userId = user.Id;
            // The epoch is read outside the transaction; the lock keeps the computed next value
            // from going stale.
            var epochExisting = await _db.FindAsync<LocalSessionEpoch>(userId);
            var epochRow = epochExisting ?? new LocalSessionEpoch { UserId = userId, Epoch = 0 };
            var nextEpoch = epochRow.Epoch + 1;

            await _db.RunInTransactionAsync(conn =>
            {
                user.PasswordHash = newHash;
                user.Salt = newSalt;
                user.ModifiedDate = DateTime.Now;
                user.MustChangePassword = false;
                conn.Update(user);

                // The PK ledger is the replay backstop. Inserting it in the same transaction guarantees
                // the credential change and durable consume record succeed-or-roll-back together.
                conn.Insert(NewConsumedRow(grant));

                epochRow.Epoch = nextEpoch;
                // Update or insert is chosen by whether the row existed when read, so a missing
                // row is created at epoch 1.
                if (epochExisting is not null) conn.Update(epochRow);
                else conn.Insert(epochRow);

                // All of this user's persistent sessions are revoked, not only the current
                // device's.
                conn.Execute("UPDATE LocalPersistentSessions SET IsRevoked = 1 WHERE UserId = ?", userId);
            });

            return (true, null);
        }
        catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
        {
            return (false, "identity.replay_grant");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            _userMutationLock.Release();
        }
    }

    /// <summary>
    /// Same text as the user-count check, so both ways of losing the first-admin race report alike.
    /// </summary>
    private const string AdminClaimDenied = "Setup already completed.";

    /// <summary>
    /// ConsumedAtUtc uses the system clock directly, not an injectable one.
    /// </summary>
    private static ConsumedIdentityGrant NewConsumedRow(IdentityGrantClaims grant)
        => new()
        {
            Jti = grant.Jti,
            Purpose = grant.Purpose,
            PlanetAccountId = grant.PlanetAccountId,
            PlanetInstallationId = grant.PlanetInstallationId,
            LocalUsername = grant.LocalUsername,
            ConsumedAtUtc = DateTime.UtcNow,
            ExpiresAtUtc = grant.ExpiresAtUtc,
        };
}
