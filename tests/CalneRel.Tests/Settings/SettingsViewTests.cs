using CalneRel.Core.Accounts;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Archival;
using CalneRel.Services.Interfaces;
using CalneRel.Tests.Accounts;
using CalneRel.Tests.Ui;
using CalneRel.Views;

namespace CalneRel.Tests.Settings;

/// <summary>
/// The settings shell over a container holding its sections, as MauiProgram registers them: a
/// section is resolved once, hosted by the shell and activated when it is chosen.
/// </summary>
[Collection("Headless")]
public sealed class SettingsViewTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public SettingsViewTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task ChosenSection_IsResolvedHostedAndActivated_ThenKept()
    {
        var (auth, db, _) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var ledger = new FiscalTransmissionLedger(db, _profile.Keys, null, new TransmissionLedgerAnchorService(
            new SecureStoreAuditChainAnchorStore(_profile.Keys, AuditChainKind.TransmissionLedger)));
        await ledger.StartAsync();
        var sale = new Transaction
        {
            TransactionNumber = "C-1", TransactionDate = new DateTime(2020, 3, 1), TotalAmount = 10m,
            SubmissionState = "Confirmed", Status = "Completed", IssuanceChannel = "Local",
        };
        await db.GetDatabaseConnection().InsertAsync(sale);
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IFiscalYearArchiveService>(new FiscalYearArchiveService(db, new PreferencesService(), ledger, _profile.Keys))
            .AddSingleton<IToastService, ToastService>()
            .AddTransient<FiscalYearArchivesPage>()
            .BuildServiceProvider();

        var (first, again, view) = await _app.OnMainThread(async () =>
        {
            AccountsTestParts.UseAppStyles();
            var shell = new SettingsView(services);
            await shell.GoToSectionAsync(nameof(FiscalYearArchivesPage));
            var shown = shell.FindByName<Grid>("SectionRegion").Children.Single();
            // An unknown route leaves the section on screen.
            await shell.GoToSectionAsync("NoSuchSection");
            await shell.GoToSectionAsync(nameof(FiscalYearArchivesPage));
            return ((FiscalYearArchivesPage)shown, shell.FindByName<Grid>("SectionRegion").Children.Single(), shell);
        });

        Assert.Same(first, again);
        Assert.Same(view, first.HostPage);
        Assert.Contains(first.EligibleYears, r => r.Year == 2020);
    }
}
