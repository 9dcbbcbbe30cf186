/*
 * Keeps a Remember Me login across restarts: a random raw token goes to the secure key store,
 * while the database keeps only its hash in LocalPersistentSessions, along with the user's session
 * epoch at creation. To restore, the stored token is hashed, an unrevoked row is found, and the
 * user is checked against the live epoch before the signed-in preferences are written. Revoking
 * bumps the epoch and marks the user's rows revoked. The password-reset path in
 * IdentityGrantLocalApplier does the same to these tables.
 */
using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Identity;

public sealed class LocalSessionService : ILocalSessionService
{
    private readonly ISecureKeyStore _keyStore;
    private readonly IDatabaseService _db;
    private readonly ISqliteConnectionProvider _sqlite;
    private readonly IPreferencesService _prefs;

    public LocalSessionService(
        ISecureKeyStore keyStore,
        IDatabaseService db,
        ISqliteConnectionProvider sqlite,
        IPreferencesService prefs)
    {
        _keyStore = keyStore;
        _db = db;
        _sqlite = sqlite;
        _prefs = prefs;
    }

    /// <summary>
    /// Requires a positive user id. When policy declines persisting across restarts, it returns
    /// without touching the database, key store or preferences. The new row records the current
    /// epoch, and a zero epoch row is created on first use.
    /// </summary>
    public async Task EstablishRememberMeSessionAsync(int userId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (userId <= 0) throw new ArgumentOutOfRangeException(nameof(userId));
        if (!LocalSessionPolicy.ShouldPersistAcrossRestarts(rememberMeSelected: true)) return;

        var conn = _sqlite.GetConnection();
        var epoch = await GetOrCreateEpochAsync(conn, userId);
        var raw = LocalSessionPolicy.GenerateRawToken();
        var hash = LocalSessionPolicy.HashToken(raw);

        // Revoke prior persistent sessions for this user so only the newest remember-me session
        // survives a device restart.
        await conn.ExecuteAsync("UPDATE LocalPersistentSessions SET IsRevoked = 1 WHERE UserId = ?", userId);

        // Prior rows are revoked before this insert, so only the new row stays unrevoked. Only the
        // hash is stored here; the raw token goes to the key store afterwards, followed by the
        // remember_me and CurrentUserId preferences.
        await conn.InsertAsync(new LocalPersistentSession
        {
            UserId = userId,
            TokenHash = hash,
            RevocationEpoch = epoch,
            CreatedAtUtc = DateTime.UtcNow,
            LastUsedAtUtc = DateTime.UtcNow,
            IsRevoked = false,
        });

        await _keyStore.SetAsync("planet.local.session.token.v1", raw);
        await _prefs.SetAsync("remember_me", true);
        await _prefs.SetAsync("CurrentUserId", userId);
    }

    /// <summary>
    /// The device token and flag are removed first, so restore stops even if the database step
    /// fails. The UPDATE then revokes every unrevoked row of every user, not only the current
    /// user's.
    /// </summary>
    public async Task ClearRememberMeSessionAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await _keyStore.RemoveAsync("planet.local.session.token.v1");
        await _prefs.SetAsync("remember_me", false);
        // Best-effort persistent revoke markers (DB may be uninitialised before setup completes).
        try
        {
            if (await _db.IsDatabaseInitializedAsync())
            {
                var conn = _sqlite.GetConnection();
                await conn.ExecuteAsync("UPDATE LocalPersistentSessions SET IsRevoked = 1 WHERE IsRevoked = 0");
            }
        }
        catch
        {
            // best-effort only — session key is already removed; a stale hash row is harmless
        }
    }

    /// <summary>
    /// The epoch goes up by one; a missing row is inserted as 1. All of the user's rows are then
    /// revoked. For example, epoch 2 becomes 3.
    /// </summary>
    public async Task RevokeUserSessionsAsync(int userId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var conn = _sqlite.GetConnection();
        var epochExisting = await conn.FindAsync<LocalSessionEpoch>(userId);
        var epochRow = epochExisting ?? new LocalSessionEpoch { UserId = userId, Epoch = 0 };
        epochRow.Epoch += 1;
        if (await conn.FindAsync<LocalSessionEpoch>(userId) is null)
            await conn.InsertAsync(epochRow);
        else
            await conn.UpdateAsync(epochRow);

        await conn.ExecuteAsync(
            "UPDATE LocalPersistentSessions SET IsRevoked = 1 WHERE UserId = ?",
            userId);

        // Drop the stored session token only when the revoked user is the current user, so a revoke
        // on another account does not end the active session.
        var currentUid = await _prefs.GetAsync("CurrentUserId", 0);
        if (currentUid == userId)
            await _keyStore.RemoveAsync("planet.local.session.token.v1");
    }

    /// <summary>
    /// Resume Remember Me using only the session token stored on the device.
    /// </summary>
    public async Task<User?> TryRestoreRememberMeSessionAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // The cheap checks come first: the flag, a non-blank token, then database initialisation.
        // Each of them returns null without clearing any state.
        var remember = await _prefs.GetAsync("remember_me", false);
        if (!remember) return null;

        var raw = await _keyStore.GetAsync("planet.local.session.token.v1");
        if (string.IsNullOrWhiteSpace(raw)) return null;

        if (!await _db.IsDatabaseInitializedAsync()) return null;

        var conn = _sqlite.GetConnection();
        var hash = LocalSessionPolicy.HashToken(raw);
        // An unknown or revoked token returns null here and leaves the device token in place.
        var session = await conn.Table<LocalPersistentSession>()
            .Where(s => s.TokenHash == hash && !s.IsRevoked)
            .FirstOrDefaultAsync();
        if (session is null) return null;

        var user = await conn.FindAsync<User>(session.UserId);
        // This call may insert a zero epoch row. A missing user or a rejection from IsAcceptable
        // clears all Remember Me state, including the database revoke, before returning null.
        var liveEpoch = await GetOrCreateEpochAsync(conn, session.UserId);
        if (user is null || !LocalSessionPolicy.IsAcceptable(
                session.TokenHash, raw, user.IsActive, session.RevocationEpoch, liveEpoch))
        {
            await ClearRememberMeSessionAsync(ct);
            return null;
        }

        // On success, LastUsedAtUtc is refreshed and the signed-in preferences are written;
        // LoginTime uses local time.
        session.LastUsedAtUtc = DateTime.UtcNow;
        await conn.UpdateAsync(session);

        await _prefs.SetAsync("CurrentUserId", user.Id);
        await _prefs.SetAsync("CurrentUsername", user.Username);
        await _prefs.SetAsync("IsAuthenticated", true);
        await _prefs.SetAsync("LoginTime", DateTime.Now);

        return user;
    }

    /// <summary>
    /// Returns the stored epoch, or inserts a row with epoch 0 and returns 0, so callers always get
    /// a value.
    /// </summary>
    private static async Task<long> GetOrCreateEpochAsync(SQLite.SQLiteAsyncConnection conn, int userId)
    {
        var existing = await conn.FindAsync<LocalSessionEpoch>(userId);
        if (existing is not null) return existing.Epoch;
        existing = new LocalSessionEpoch { UserId = userId, Epoch = 0 };
        await conn.InsertAsync(existing);
        return 0;
    }
}
