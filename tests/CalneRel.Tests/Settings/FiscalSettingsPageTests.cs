/*
 * Opens FiscalSettingsPage over a fresh profile with real certificate, device binding and
 * connectivity services. Each test edits the business NUI, branch and Pastil entries on the main
 * thread and presses Save. It then polls until the page is neither dirty nor busy, and reads the
 * stored preferences to check the fiscal identity and the TELRADOR code, composed as
 * unit-NUI-Pastil. OpenAsync can store a branch before the page opens, to show that the code
 * follows the edited branch and not the stored one.
 */
using CalneRel.Core.Accounts;
using CalneRel.Services;
using CalneRel.Tests.Accounts;
using CalneRel.Tests.Ui;
using CalneRel.Views;

namespace CalneRel.Tests.Settings;

/// <summary>
/// Settings → fiscal configuration, built as MauiProgram registers it, over a throw-away profile in
/// the headless app: the signed-in administrator edits the fiscal identity and saves it.
/// </summary>
[Collection("Headless")]
public sealed class FiscalSettingsPageTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public FiscalSettingsPageTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    private async Task<(FiscalSettingsPage Page, AccountsTestParts.MemoryPreferences Prefs, DatabaseService Db)> OpenAsync(string? storedBranch = null)
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        // Written before activation, so the page loads it as the current branch.
        if (storedBranch is not null) await prefs.SetAsync("fiscal_branch_id", storedBranch);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, _profile.Keys);
        var binding = new FiscalDeviceBindingService(new DeviceIdentityService(prefs, _profile.Keys), _profile.Keys, db, certs, prefs);
        var page = await _app.OnMainThread(async () =>
        {
            AccountsTestParts.UseAppStyles();
            var p = new FiscalSettingsPage(auth, db, prefs, certs, new AtkConnectivityDiagnostics(http, prefs), binding);
            // OnActivatedAsync loads the stored configuration; the null PageErrorMessage below
            // confirms the load reported no error.
            await p.OnActivatedAsync();
            return p;
        });
        Assert.Null(page.PageErrorMessage);
        return (page, prefs, db);
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls every 25 ms for at most 200 rounds, about five seconds, then asserts once more so
        // a timeout fails on the final state.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task EditedFiscalIdentity_IsValidatedAndSaved()
    {
        var (page, prefs, db) = await OpenAsync();

        var ok = await _app.OnMainThread(() =>
        {
            var save = page.FindByName<Button>("SaveButton");
            // Save starts disabled because nothing has been edited yet.
            Assert.False(save.IsEnabled);

            // "0" is not a business NUI: the error shows and Save stays off.
            page.FindByName<Entry>("BusinessIdEntry").Text = "0";
            Assert.True(page.FindByName<Label>("BusinessIdError").IsVisible);
            Assert.False(save.IsEnabled);

            page.FindByName<Entry>("BusinessIdEntry").Text = "810123456";
            page.FindByName<Entry>("BranchIdEntry").Text = "12";
            page.FindByName<Entry>("PosIdEntry").Text = "3";
            Assert.False(page.FindByName<Label>("BusinessIdError").IsVisible);
            Assert.True(save.IsEnabled);
            save.SendClicked();
            return Task.FromResult(true);
        });
        Assert.True(ok);

        await UntilAsync(() => !page.IsDirty && !page.IsPageBusy);
        Assert.Null(page.PageErrorMessage);
        Assert.Equal("810123456", await prefs.GetAsync("fiscal_business_id", ""));
        Assert.Equal("12", await prefs.GetAsync("fiscal_branch_id", ""));
        // Saving branch 12 also stores it as the unit number, the first part of the code below.
        Assert.Equal("12", await prefs.GetAsync("fiscal_unit_number", ""));
        Assert.Equal("3", await prefs.GetAsync("fiscal_pos_id", ""));
        // The TELRADOR identifier is composed from unit, NUI and Pastil and stored with them.
        var telrador = await prefs.GetAsync("telrador.code", "");
        // Traced: unit 12, NUI 810123456 and Pastil 3 give "12-810123456-3".
        Assert.Equal("12-810123456-3", telrador);
        Assert.Equal(telrador, await _app.OnMainThread(() => Task.FromResult(page.FindByName<Entry>("TelradorCodeEntry").Text)));
        // A single FISCAL_CONFIG_SAVED audit row shows that the save was recorded once.
        var logged = await db.GetDatabaseConnection().ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM AuditLogs WHERE Action = 'FISCAL_CONFIG_SAVED'");
        Assert.Equal(1, logged);
    }

    [Fact]
    public async Task IdentityWithoutPastil_IsSavedWithNoTelradorCode()
    {
        var (page, prefs, _) = await OpenAsync();

        await _app.OnMainThread(() =>
        {
            page.FindByName<Entry>("BusinessIdEntry").Text = "810123456";
            page.FindByName<Entry>("BranchIdEntry").Text = "12";
            page.FindByName<Button>("SaveButton").SendClicked();
            return Task.FromResult(true);
        });

        await UntilAsync(() => !page.IsDirty && !page.IsPageBusy);
        // A blank register is saved as "1", but the identifier is composed from the entries as
        // typed, so the missing Pastil leaves no TELRADOR code.
        Assert.Equal("1", await prefs.GetAsync("fiscal_pos_id", ""));
        // The default "x" tells a stored empty code apart from a key that was never written.
        Assert.Equal("", await prefs.GetAsync("telrador.code", "x"));
    }

    [Fact]
    public async Task EditedBranch_ComposesTheSavedTelradorCode()
    {
        // The stored branch 5 differs from the edit to 12, so a code that begins with "12-" proves
        // the edited branch was used.
        var (page, prefs, _) = await OpenAsync(storedBranch: "5");

        await _app.OnMainThread(() =>
        {
            page.FindByName<Entry>("BusinessIdEntry").Text = "810123456";
            page.FindByName<Entry>("BranchIdEntry").Text = "12";
            page.FindByName<Entry>("PosIdEntry").Text = "3";
            page.FindByName<Button>("SaveButton").SendClicked();
            return Task.FromResult(true);
        });

        await UntilAsync(() => !page.IsDirty && !page.IsPageBusy);
        // The unit shown beside the branch follows the edit, so the code uses the branch just saved.
        Assert.Equal("12", await prefs.GetAsync("fiscal_branch_id", ""));
        Assert.Equal("12-810123456-3", await prefs.GetAsync("telrador.code", ""));
    }
}
