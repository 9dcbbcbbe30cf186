using CalneRel.Core.Accounts;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Notifications;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// The shell's user menu for a user who must change an admin-assigned password: logging out and then
/// cancelling the confirmation leaves the user signed in and still held to Settings.
/// </summary>
[Collection("Headless")]
public sealed class ForcedPasswordChangeShellTests : IDisposable
{
    private readonly HeadlessAppFixture _app;
    private readonly TestProfile _profile = new();

    public ForcedPasswordChangeShellTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task LogoutCancelled_KeepsThePasswordChangeBlock()
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        Assert.True(await db.CreateUserAsync(new User
        {
            Username = "clerk", FullName = "clerk", Role = "Operator", CreatedDate = DateTime.Now, IsActive = true, MustChangePassword = true,
        }, "Clerk-Pass-2026!"));
        await auth.LogoutAsync();
        var login = new LoginViewModel(auth, new LocalAccountTests.OnboardedCertificates(), prefs) { Username = "clerk", Password = "Clerk-Pass-2026!" };
        string? route = null;
        login.LoggedIn += (_, r) => route = r;
        await login.LoginAsync();
        Assert.Equal("//Settings", route);
        Assert.True(PasswordChangeGate.IsBlocked);

        var alerts = new Reports.RecordingAlerts { Confirm = false };
        var badges = new NotificationBadgeService(new NotificationCenter(db.GetConnection, () => DateTime.UtcNow), auth.GetCurrentUserAsync);
        // The user menu's Log out, its confirmation answered No.
        await _app.OnMainThread(() =>
        {
            var shell = new AppShell(auth, alerts, new ToastService(), badges, new ServiceCollection().BuildServiceProvider());
            _app.Window.Page = shell;
            shell.LogoutCommand.Execute(null);
            return Task.FromResult(0);
        });
        await Task.Delay(200);

        Assert.True(await auth.IsAuthenticatedAsync());
        Assert.True(PasswordChangeGate.IsBlocked);
        Assert.False(PasswordChangeGate.MayNavigateTo("//DashboardPage", PasswordChangeGate.IsBlocked));
    }
}
