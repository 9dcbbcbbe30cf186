/*
 * Runs AuthenticationService and LoginViewModel against a fresh profile. First-admin sign-up moves
 * startup from initial setup to ready, and later logins succeed or fail by password and by the
 * active flag. A user with MustChangePassword is routed to settings and held there by
 * PasswordChangeGate until the password is changed. Users after the first are created straight
 * through the database service, as an admin screen would. PasswordChangeGate is static state, so
 * Dispose resets it after each test.
 */
using CalneRel.Core.Accounts;
using CalneRel.Core;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Accounts;

/// <summary>Local accounts through AuthenticationService and LoginViewModel on a throw-away profile.</summary>
[Collection("ProfileEnvironment")]
public sealed class LocalAccountTests : IDisposable
{
    private const string AdminPassword = "Admin-Pass-2026!";
    private readonly TestProfile _profile = new();

    public void Dispose()
    {
        // The gate is static and a test may leave it blocked; marking it satisfied keeps that from
        // leaking into the next test.
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task FirstAccount_IsCreatedSignedInAndCanSignInAgain()
    {
        var (auth, _, _) = AccountsTestParts.Build(_profile);

        // With no account yet, startup asks for initial setup.
        Assert.Equal(AppStartupState.NeedsInitialSetup, await auth.EvaluateStartupStateAsync());

        // The returned reason is passed to Assert.True as its failure message.
        var (proceed, reason) = await auth.SignUpFirstAdminAsync("owner", AdminPassword, "Shop Owner");
        Assert.True(proceed, reason);
        var admin = await auth.GetCurrentUserAsync();
        Assert.NotNull(admin);
        Assert.Equal("owner", admin!.Username);
        Assert.True(admin.IsFirstAccount);
        Assert.Equal(CalneRel.Models.Database.UserRole.Admin, admin.RoleEnum());
        Assert.Equal(AppStartupState.Ready, await auth.EvaluateStartupStateAsync());

        await auth.LogoutAsync();
        Assert.False(await auth.IsAuthenticatedAsync());

        Assert.True(await auth.LoginAsync("owner", AdminPassword));
        Assert.True(await auth.IsAuthenticatedAsync());
        // The same user id comes back after signing in again, so the login found the existing
        // account.
        Assert.Equal(admin.Id, (await auth.GetCurrentUserAsync())!.Id);

        // A second first-admin is refused once an account exists.
        Assert.False((await auth.SignUpFirstAdminAsync("other", AdminPassword, "Other")).Proceed);
    }

    [Fact]
    public async Task WrongPassword_IsRefused_AndNobodyIsSignedIn()
    {
        var (auth, _, _) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", AdminPassword, "Shop Owner")).Proceed);
        await auth.LogoutAsync();

        Assert.False(await auth.LoginAsync("owner", "Wrong-Pass-2026!"));
        Assert.False(await auth.IsAuthenticatedAsync());
        Assert.Null(await auth.GetCurrentUserAsync());
        // VerifyAdministratorAsync gives null rather than a user for a wrong password.
        Assert.Null(await auth.VerifyAdministratorAsync("owner", "Wrong-Pass-2026!"));
    }

    [Fact]
    public async Task DeactivatedUser_CannotSignIn()
    {
        var (auth, db, _) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", AdminPassword, "Shop Owner")).Proceed);
        // mustChange is false here, so deactivation is the only reason the login can fail.
        var clerk = NewUser("clerk", mustChange: false);
        // clerk.Id is read after creation for the deactivation call.
        Assert.True(await db.CreateUserAsync(clerk, "Clerk-Pass-2026!"));
        await db.DeactivateUserAsync(clerk.Id);
        await auth.LogoutAsync();

        Assert.False(await auth.LoginAsync("clerk", "Clerk-Pass-2026!"));
    }

    [Fact]
    public async Task UserMadeByAnAdmin_SignsInOnlyToSettings_UntilThePasswordIsChanged()
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", AdminPassword, "Shop Owner")).Proceed);
        // As UsersSettingsPage creates a user: the admin-assigned password must be changed.
        Assert.True(await db.CreateUserAsync(NewUser("clerk", mustChange: true), "Clerk-Pass-2026!"));
        await auth.LogoutAsync();

        // OnboardedCertificates makes the onboarding check pass, so the route depends only on the
        // password-change flag.
        var vm = new LoginViewModel(auth, new OnboardedCertificates(), prefs) { Username = "clerk", Password = "Clerk-Pass-2026!" };
        string? route = null;
        // The route passed to LoggedIn is captured for the assertions below.
        vm.LoggedIn += (_, r) => route = r;
        await vm.LoginAsync();

        // A forced password change sends the user to Settings instead of the dashboard.
        Assert.Equal("//Settings", route);
        Assert.True(PasswordChangeGate.IsBlocked);
        // While the gate is blocked, navigating to the dashboard is refused.
        Assert.False(PasswordChangeGate.MayNavigateTo("//DashboardPage", PasswordChangeGate.IsBlocked));

        // Changing the password clears MustChangePassword on the signed-in user.
        Assert.True(await auth.ChangePasswordAsync("Clerk-Pass-2026!", "Clerk-New-Pass-2026!"));
        Assert.False((await auth.GetCurrentUserAsync())!.MustChangePassword);
        await auth.LogoutAsync();
        // After the change and a logout, the gate is no longer blocked.
        Assert.False(PasswordChangeGate.IsBlocked);

        vm.Username = "clerk";
        vm.Password = "Clerk-New-Pass-2026!";
        await vm.LoginAsync();
        // A second login with the new password goes on to the dashboard.
        Assert.Equal("//DashboardPage", route);
    }

    [Fact]
    public async Task LoginViewModel_ShowsTheRefusal_ForAWrongPassword()
    {
        var (auth, _, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", AdminPassword, "Shop Owner")).Proceed);
        await auth.LogoutAsync();

        // A wrong password: LoggedIn must not fire, and the view model shows the localised
        // invalid-credentials text.
        var vm = new LoginViewModel(auth, new OnboardedCertificates(), prefs) { Username = "owner", Password = "nope" };
        var signedIn = false;
        vm.LoggedIn += (_, _) => signedIn = true;
        await vm.LoginAsync();

        Assert.False(signedIn);
        Assert.True(vm.HasError);
        Assert.Equal(CalneRel.Resources.Strings.AppResources.LoginInvalidCredentials, vm.ErrorMessage);
    }

    /// <summary>
    /// An active Operator created now; mustChange decides whether the first login is forced to
    /// change the password.
    /// </summary>
    private static User NewUser(string name, bool mustChange) => new()
    {
        Username = name,
        FullName = name,
        Role = "Operator",
        CreatedDate = DateTime.Now,
        IsActive = true,
        MustChangePassword = mustChange,
    };

    /// <summary>A business that is onboarded, so sign-in goes on to the dashboard.</summary>
    internal sealed class OnboardedCertificates : IFiscalCertificateService
    {
        /// <summary>
        /// Only IsOnboardedAsync answers; each other member throws NotSupportedException, so any
        /// call to them throws.
        /// </summary>
        public Task<bool> IsOnboardedAsync() => Task.FromResult(true);
        public Task<CertificateStatus> GetCertificateStatusAsync() => throw new NotSupportedException();
        public Task<FiscalConfigIdentity?> GetCertificateIdentityAsync() => throw new NotSupportedException();
        public Task<FiscalIdentityCheck> EvaluateConfiguredIdentityAsync(FiscalConfigIdentity configured) => throw new NotSupportedException();
        public Task<OnboardingResult> OnboardBusinessAsync(OnboardingRequest request) => throw new NotSupportedException();
    }
}
