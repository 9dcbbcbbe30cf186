/*
 * Checks that a user held to Settings by a forced password change stays held when the shell's
 * logout confirmation is declined and is released when it is accepted. The test signs up an admin,
 * adds a clerk marked MustChangePassword, logs the clerk in through LoginViewModel, then builds
 * AppShell on the fixture's window and answers the logout dialog by clicking its buttons.
 * PasswordChangeGate is static, so Dispose clears it for later tests.
 */
using CalneRel.Core.Accounts;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Notifications;
using CalneRel.Tests.Products;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// The shell's user menu for a user who must change an admin-assigned password: logging out and then
/// cancelling the confirmation leaves the user signed in and still held to Settings; confirming it
/// lifts the hold.
/// </summary>
[Collection("Headless")]
public sealed class ForcedPasswordChangeShellTests : IDisposable
{
    private readonly HeadlessAppFixture _app;
    private readonly TestProfile _profile = new();

    public ForcedPasswordChangeShellTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        // Clears the static gate even when the test fails midway, so later tests don't start
        // blocked.
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task LogoutCancelled_KeepsThePasswordChangeBlock()
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        // Sign-up signs the admin in; LogoutAsync below clears that before the clerk logs in.
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        // The clerk is an Operator whose password must be changed at next login.
        Assert.True(await db.CreateUserAsync(new User
        {
            Username = "clerk", FullName = "clerk", Role = "Operator", CreatedDate = DateTime.Now, IsActive = true, MustChangePassword = true,
        }, "Clerk-Pass-2026!"));
        await auth.LogoutAsync();
        var login = new LoginViewModel(auth, new LocalAccountTests.OnboardedCertificates(), prefs) { Username = "clerk", Password = "Clerk-Pass-2026!" };
        string? route = null;
        login.LoggedIn += (_, r) => route = r;
        await login.LoginAsync();
        // Login sends the clerk to Settings and sets the gate.
        Assert.Equal("//Settings", route);
        Assert.True(PasswordChangeGate.IsBlocked);

        var badges = new NotificationBadgeService(new NotificationCenter(db.GetConnection, () => DateTime.UtcNow), auth.GetCurrentUserAsync);
        // The shell is built on the main thread and set as the window's page so its modal
        // navigation works.
        var shell = await _app.OnMainThread(() =>
        {
            var s = new AppShell(auth, new AlertService(new ToastService()), new ToastService(), badges, new ServiceCollection().BuildServiceProvider());
            _app.Window.Page = s;
            return Task.FromResult(s);
        });
        // The user menu's Log out, its confirmation dialog answered with the given button.
        async Task LogOutAsync(string answer)
        {
            // Runs the user menu's Log out, which opens the confirmation as a modal page.
            await _app.OnMainThread(() => { shell.LogoutCommand.Execute(null); return Task.FromResult(0); });
            var dialog = await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(shell.Navigation.ModalStack.LastOrDefault())),
                "The logout confirmation never opened.");
            await _app.OnMainThread(() =>
            {
                // The answer is chosen by matching a button's text, and exactly one button must
                // match.
                dialog.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == answer).SendClicked();
                return Task.FromResult(0);
            });
            // A non-null result ends the wait: the empty string once the modal stack is empty,
            // null while the dialog is open.
            await Eventually.WaitAsync(() => _app.OnMainThread(() => Task.FromResult(shell.Navigation.ModalStack.Count == 0 ? "" : null)),
                "The logout confirmation never closed.");
            // A short pause lets work started by the answer go on before the asserts read state.
            await Task.Delay(100);
        }

        // Declining keeps the clerk signed in, and the gate still refuses the dashboard route.
        await LogOutAsync(AppResources.NoBtn);
        Assert.True(await auth.IsAuthenticatedAsync());
        Assert.True(PasswordChangeGate.IsBlocked);
        Assert.False(PasswordChangeGate.MayNavigateTo("//DashboardPage", PasswordChangeGate.IsBlocked));

        // Confirming the logout lifts the gate.
        await LogOutAsync(AppResources.YesBtn);
        Assert.False(PasswordChangeGate.IsBlocked);
    }
}
