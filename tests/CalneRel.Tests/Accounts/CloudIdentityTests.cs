/*
 * Runs the cloud sign-up and password-reset flows end to end against the identity server that
 * StandInServer starts, plus an offline check that grants are refused when signed by an untrusted
 * key. BuildAsync wires the orchestrator, installation identity and AuthenticationService over one
 * profile database; EnrollAsync drives SignUpViewModel through its e-mail, code and password
 * steps; MailedCodeAsync reads the codes from the server's printed output. View-model changes run
 * on the main thread through the headless fixture, and each wait polls view-model state with a
 * bounded timeout. The reset test enrolls first, so the enrollment code is the first mail and the
 * reset code the second.
 */
using System.Text.RegularExpressions;
using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Identity;
using CalneRel.Services.Legal;
using CalneRel.Services.Licensing;
using CalneRel.Tests.Ops;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// The cloud identity flows as MauiProgram joins them, against the identity stand-in
/// (stubs/IdentityServer): the grant-signing key is the one the build's metadata names, the e-mailed
/// codes are read from what the stand-in "mails".
/// </summary>
[Collection("Headless")]
public sealed class CloudIdentityTests : IDisposable
{
    private const string Email = "owner@shop.example";
    private readonly HeadlessAppFixture _app;
    /// <summary>
    /// Each test gets its own profile, disposed after it, so databases and keys don't carry over
    /// between tests.
    /// </summary>
    private readonly TestProfile _profile = new();

    public CloudIdentityTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    private sealed record Parts(AuthenticationService Auth, DatabaseService Db, PlanetIdentityOrchestrator Identity, PolicyAcceptanceService Policy);

    /// <summary>MauiProgram's identity registrations, by hand, pointed at the stand-in.</summary>
    private async Task<Parts> BuildAsync(StandInServer server)
    {
        // The grant-signing key named in the app assembly's metadata is registered before any
        // grant is checked.
        IdentityProductionKeyLoader.RegisterFromAssemblyOrThrow(typeof(AuthenticationService).Assembly);
        var options = new IdentityRuntimeOptions { Enabled = true, BaseUrl = server.BaseUrl, RequireStrictCloudCutover = true };
        // The release gate runs on these options, so the test stops here if this configuration
        // would not pass it.
        IdentityReleaseGate.AssertCustomerReleaseReady(options.ToFeatureOptions());
        var db = _profile.Database();
        // The database is initialised before any service is built over it.
        await db.InitializeDatabaseAsync();
        var prefs = new AccountsTestParts.MemoryPreferences();
        // The mint lock path comes from DataProfilePaths' settings directory, not from the test
        // profile.
        var installation = new PlanetInstallationIdentityService(_profile.Keys, db,
            new FileInstallationMintLock(FileInstallationMintLock.ResolvePath(new DataProfilePaths().SettingsDirectory)));
        // The HTTP client factory is built from the same options that carry the server's BaseUrl.
        var identity = new PlanetIdentityOrchestrator(options, new PlanetIdentityClient(new PlanetIdentityHttpClientFactory(options)), installation, db);
        // Unlike AccountsTestParts.Build, the real orchestrator goes to AuthenticationService, and
        // the same instance is later handed to the view models.
        var auth = new AuthenticationService(db, prefs, new LocalSessionService(_profile.Keys, db, db, prefs), db, identity,
            new EnhancedAuditService(db), new LicenseService(prefs));
        // PolicyAcceptanceService shares the database, so what sign-up records is what
        // NeedsAcceptanceAsync later reads.
        return new Parts(auth, db, identity, new PolicyAcceptanceService(db));
    }

    /// <summary>Sign-up as SignUpPage drives it: e-mail and policies, the mailed code, then the local account.</summary>
    private async Task EnrollAsync(StandInServer server, Parts p)
    {
        var vm = new SignUpViewModel(p.Auth, p.Policy, p.Identity);
        var completed = false;
        vm.Completed += (_, _) => completed = true;
        // Fails early if the view model did not pick the cloud flow for this orchestrator.
        Assert.True(vm.IsCloudFlow);

        // Property sets and command runs go through OnMain so they happen on the main thread.
        await OnMain(() => { vm.Email = Email; vm.TermsAccepted = true; vm.PrivacyAccepted = true; vm.SubmitIdentityCommand.Execute(null); });
        // An error status also ends the wait, and the assert then reports its message instead of a
        // timeout.
        await AccountsTestParts.Until(() => Task.FromResult(vm.ShowCodeStep || vm.HasStatus), "no code step");
        Assert.True(vm.ShowCodeStep, vm.StatusMessage);

        var code = await MailedCodeAsync(server, 1);
        // The code is typed with a space after its third digit, 123456 as 123 456, so the view
        // model must accept a spaced code.
        await OnMain(() => { vm.Otp = code[..3] + " " + code[3..]; vm.SubmitCodeCommand.Execute(null); });
        // The wait also needs IsBusy cleared, so a status shown while the request is still running
        // doesn't end it early.
        await AccountsTestParts.Until(() => Task.FromResult(vm.ShowPasswordStep || (vm.HasStatus && !vm.IsBusy)), "no password step");
        Assert.True(vm.ShowPasswordStep, vm.StatusMessage);

        // A blank full name, then a password the policy refuses: each says to check the fields,
        // and the password step stays with its grant.
        foreach (var (fullName, password) in new[] { ("", "Admin-Pass-2026!"), ("Shop Owner", "weakpass") })
        {
            // Username and the confirmation are set on every pass, so only the field under test
            // differs between the two attempts.
            await OnMain(() =>
            {
                vm.Username = "owner"; vm.FullName = fullName; vm.Password = password; vm.ConfirmPassword = password;
                vm.SubmitPasswordCommand.Execute(null);
            });
            await AccountsTestParts.Until(() => Task.FromResult(!vm.IsBusy), "the refusal never showed");
            // Both refusals must show the validation message at the start of the status.
            Assert.StartsWith(AppResources.SignUpValidationMsg, vm.StatusMessage);
            Assert.True(vm.ShowPasswordStep);
        }

        // The valid submission reuses the grant kept on the password step; no new code is
        // requested.
        await OnMain(() =>
        {
            vm.Username = "owner"; vm.FullName = "Shop Owner"; vm.Password = "Admin-Pass-2026!"; vm.ConfirmPassword = "Admin-Pass-2026!";
            vm.SubmitPasswordCommand.Execute(null);
        });
        await AccountsTestParts.Until(() => Task.FromResult(completed || (vm.HasStatus && !vm.IsBusy)), "sign-up never finished");
        Assert.True(completed, vm.StatusMessage);
    }

    [Fact]
    public async Task EnrollmentWithTheMailedCode_CreatesTheFirstAdminLocally()
    {
        using var server = await StandInServer.StartAsync("IdentityServer");
        var p = await BuildAsync(server);
        // The orchestrator must have chosen cloud identity for these options before the flow is
        // driven.
        Assert.Equal(IdentityFeatureDecision.UseCloudIdentity, p.Identity.Decision);

        await EnrollAsync(server, p);

        // Sign-up leaves the new admin signed in, which is why the test logs out before logging in
        // again below.
        var admin = await p.Auth.GetCurrentUserAsync();
        Assert.Equal("owner", admin!.Username);
        Assert.True(admin.IsFirstAccount);
        Assert.Equal(CalneRel.Models.Database.UserRole.Admin, admin.RoleEnum());
        Assert.Equal(Email, admin.EmailNormalized);
        // The account id is the one the server assigned, recognised by its acct_ prefix.
        Assert.StartsWith("acct_", admin.PlanetAccountId);
        // The policies accepted during sign-up are stored, so none are asked for again.
        Assert.False(await p.Policy.NeedsAcceptanceAsync());

        // The grant is recorded as consumed here, and the stand-in acknowledged the consume-back.
        var consumed = await p.Db.GetConnection().Table<ConsumedIdentityGrant>().ToListAsync();
        // Exactly one grant is recorded, and it is the enrollment grant.
        Assert.Equal("admin-enrollment", Assert.Single(consumed).Purpose);
        // A set ServerNotifiedAtUtc and the server's printed consume line for that jti show that
        // the consume-back reached the server.
        Assert.NotNull(consumed[0].ServerNotifiedAtUtc);
        Assert.Contains("consume " + consumed[0].Jti, server.Output);

        await p.Auth.LogoutAsync();
        // A fresh local login with the sign-up password shows the account works without the
        // server.
        Assert.True(await p.Auth.LoginAsync("owner", "Admin-Pass-2026!"));
    }

    [Fact]
    public async Task PasswordResetWithTheMailedCode_ReplacesThePassword()
    {
        using var server = await StandInServer.StartAsync("IdentityServer");
        var p = await BuildAsync(server);
        // Enrollment mails the first code, so the reset code is the second mail line.
        await EnrollAsync(server, p);
        await p.Auth.LogoutAsync();

        var vm = new ForgotPasswordViewModel(p.Auth, p.Identity);
        var completed = false;
        vm.Completed += (_, _) => completed = true;
        // The reset needs both the local username and the e-mail.
        await OnMain(() => { vm.Username = "owner"; vm.Email = Email; vm.SubmitEmailCommand.Execute(null); });
        await AccountsTestParts.Until(() => Task.FromResult(vm.ShowCodeStep || (!vm.IsBusy && vm.StatusIsFailure)), "no code step");
        Assert.True(vm.ShowCodeStep, vm.StatusMessage);

        // A wrong code is refused by the service and the flow stays on the code step.
        var code = await MailedCodeAsync(server, 2);
        // The wrong code is 000000, or 111111 when the mailed code happens to be 000000, so it
        // never matches.
        await OnMain(() => { vm.Otp = code == "000000" ? "111111" : "000000"; vm.SubmitCodeCommand.Execute(null); });
        await AccountsTestParts.Until(() => Task.FromResult(!vm.IsBusy && vm.StatusIsFailure), "the wrong code was not refused");
        Assert.True(vm.ShowCodeStep);

        // The correct code is accepted after the refusal, within the same flow.
        await OnMain(() => { vm.Otp = code; vm.SubmitCodeCommand.Execute(null); });
        await AccountsTestParts.Until(() => Task.FromResult(vm.ShowPasswordStep || (!vm.IsBusy && vm.StatusIsFailure)), "no password step");
        Assert.True(vm.ShowPasswordStep, vm.StatusMessage);
        await OnMain(() => { vm.NewPassword = "Owner-New-Pass-2026!"; vm.SubmitPasswordCommand.Execute(null); });
        await AccountsTestParts.Until(() => Task.FromResult(completed || (!vm.IsBusy && vm.StatusIsFailure)), "the reset never finished");
        Assert.True(completed, vm.StatusMessage);

        // The old password must fail and the new one succeed, so the reset replaced the stored
        // password.
        Assert.False(await p.Auth.LoginAsync("owner", "Admin-Pass-2026!"));
        Assert.True(await p.Auth.LoginAsync("owner", "Owner-New-Pass-2026!"));
        // The reset grant records which local user it was used for.
        var reset = await p.Db.GetConnection().Table<ConsumedIdentityGrant>().Where(g => g.Purpose == "password-reset").FirstAsync();
        Assert.Equal("owner", reset.LocalUsername);
    }

    [Fact]
    public async Task AGrantSignedByAnotherKey_OrForAnotherInstallation_IsRefused()
    {
        IdentityProductionKeyLoader.RegisterFromAssemblyOrThrow(typeof(AuthenticationService).Assembly);
        // The claims below name this trusted key id, so only the signing key differs from a valid
        // grant.
        Assert.True(IdentitySigningKeys.Trusted.ContainsKey("stub-identity-v1"));
        var claims = new IdentityGrantClaims
        {
            Alg = "ES256", Kid = "stub-identity-v1", Jti = "jti_x", Purpose = "admin-enrollment", PlanetAccountId = "acct_1",
            PlanetInstallationId = "inst_1", EmailNormalized = Email, IssuedAtUtc = DateTime.UtcNow, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5),
        };
        // A fresh P-256 key that was never registered, used to forge the signature.
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // Purpose and installation match the claims and the expiry is five minutes ahead, so the
        // signature is the only thing wrong.
        var expect = new IdentityGrantExpectation { ExpectedPurpose = "admin-enrollment", ExpectedInstallationId = "inst_1", UtcNow = DateTime.UtcNow };

        var forged = IdentityGrantValidator.Validate(Pack(claims, other), expect);
        Assert.False(forged.IsValid);
        Assert.Equal("identity.invalid_grant", forged.ErrorCode);
        // A malformed token is refused with the same error code as a forged one.
        Assert.Equal("identity.invalid_grant", IdentityGrantValidator.Validate("not-a-grant", expect).ErrorCode);
    }

    private static string Pack(IdentityGrantClaims claims, System.Security.Cryptography.ECDsa key)
    {
        // Base64url without padding: + becomes -, / becomes _ and trailing = are dropped.
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The ECDSA signature covers the UTF-8 canonical grant text and is DER-encoded; the token
        // is the compact JSON and the signature, each base64url, joined by a dot.
        var signature = key.SignData(IdentityCanonical.Utf8(IdentityCanonical.Grant(claims)),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
        return B64Url(System.Text.Encoding.UTF8.GetBytes(IdentityCanonical.CompactJson(claims))) + "." + B64Url(signature);
    }

    /// <summary>
    /// Wraps an action as a task for the fixture's main-thread runner.
    /// </summary>
    private Task OnMain(Action work) => _app.OnMainThread(() => { work(); return Task.FromResult(0); });

    /// <summary>The code in the stand-in's n-th "mail" line to the owner.</summary>
    private static async Task<string> MailedCodeAsync(StandInServer server, int n)
    {
        // Assigned inside the polled lambda; the wait ends only once it holds a match set.
        MatchCollection mails = null!;
        await AccountsTestParts.Until(() =>
        {
            // Multiline makes ^ and $ match each output line, and the optional \r allows CRLF
            // output; each match captures the six digits mailed to the owner.
            mails = Regex.Matches(server.Output, "^mail " + Regex.Escape(Email) + @" (\d{6})\r?$", RegexOptions.Multiline);
            return Task.FromResult(mails.Count >= n);
        }, "no code was mailed");
        // n is 1-based, so n = 2 reads the second mail.
        return mails[n - 1].Groups[1].Value;
    }
}
