using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Notifications;

namespace CalneRel.Tests.Notifications;

/// <summary>
/// The bell count over the notification center on a throw-away profile, set up as in
/// DatabaseServiceTests (stress override directory, in-memory key store).
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class NotificationBadgeTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task RaisedEvent_CountsOnTheBadge_AndLeavesItWhenRead()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var admin = new User { Id = 1, Username = "admin", Role = "Admin" };
        var centre = new NotificationCenter(db.GetConnection, () => DateTime.UtcNow);
        var badges = new NotificationBadgeService(centre, () => Task.FromResult<User?>(admin));

        // The listener is attached before the event is raised. Attaching it afterwards could miss
        // the badge's rebuild and leave the wait to time out.
        var raised = NextState(badges);
        await centre.RaiseAsync(NotificationType.BackupFailed, CouponNotificationKeys.Backup(DateTime.UtcNow), new { reason = "disk full" });
        Assert.Equal(1, (await raised).UnreadEvents);
        Assert.Equal(1, badges.Current.Count);

        // A fresh listener for the state that follows marking the event read.
        var read = NextState(badges);
        var events = await centre.GetRecentEventsAsync(admin, 10);
        await centre.MarkReadAsync(events.Single().Id, admin.Id);
        Assert.Equal(0, (await read).Count);
        // The connection is closed before the profile is disposed.
        await db.GetDatabaseConnection().CloseAsync();
    }

    /// <summary>The next state the badge reports (its rebuild follows the center's change).</summary>
    private static Task<BadgeState> NextState(NotificationBadgeService badges)
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline inside the
        // badge's Changed raise.
        var next = new TaskCompletionSource<BadgeState>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<BadgeState>? handler = null;
        // The handler removes itself, so each call reports only the first state after it.
        // TrySetResult ignores any later raise.
        handler = (_, state) => { badges.Changed -= handler; next.TrySetResult(state); };
        badges.Changed += handler;
        // The 10-second cap turns a missing rebuild into a TimeoutException instead of a hung
        // test.
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
