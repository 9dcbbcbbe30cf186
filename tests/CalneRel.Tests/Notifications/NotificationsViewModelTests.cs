using CalneRel.Models.Database;
using CalneRel.Services.Notifications;
using CalneRel.Services.Notifications.Probes;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Notifications;

/// <summary>
/// The notifications page's view model over the center and the offline-queue probe, as MauiProgram
/// joins them, on a throw-away profile inside the headless app.
/// </summary>
[Collection("Headless")]
public sealed class NotificationsViewModelTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public NotificationsViewModelTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task ProbeCondition_AppearsInAndLeavesTheNotificationsViewModel()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var centre = new NotificationCenter(db.GetConnection, () => DateTime.UtcNow);
        var refresher = new NotificationConditionRefresher(centre, [new OfflineQueueProbe(db.GetConnection)]);
        var admin = new User { Id = 1, Username = "admin", Role = "Admin" };
        var vm = new NotificationsViewModel(centre, refresher, new NotificationNavigationService(), () => Task.FromResult<User?>(admin));

        // A fiscalized sale still NotSent is the queued coupon the offline-queue probe should
        // report.
        var sale = await db.CreateTransactionAsync(new Transaction
        {
            TransactionNumber = "RCP-7", TransactionDate = DateTime.Now.AddHours(-1), CreatedDate = DateTime.Now.AddHours(-1),
            TotalAmount = 5m, PaymentMethod = "Cash", Status = "Fiscalized", FiscalNumber = "FN-7", SubmissionState = "NotSent",
        });
        await vm.LoadAsync();
        // The page must hold exactly one group with exactly one entry, and that entry is a
        // condition rather than a stored event.
        var problem = Assert.Single(Assert.Single(vm.Groups));
        Assert.True(problem.IsCondition);
        Assert.False(vm.VerificationIncomplete);

        // Confirmed and synced takes the sale out of the offline queue, so the probe's condition
        // should clear on the next load.
        sale!.SubmissionState = "Confirmed";
        sale.IsSynced = true;
        // The update must report success; otherwise the empty check below would prove nothing.
        Assert.True(await db.UpdateTransactionLifecycleAsync(sale));
        await vm.LoadAsync();
        Assert.True(vm.IsEmpty);
        await db.GetDatabaseConnection().CloseAsync();
    }
}
