using CalneRel.Core.Accounts;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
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

    [Fact]
    public async Task MessageFromASectionWithUnsavedEdits_ShowsAndReturns_ThenTheSectionCanBeLeft()
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IDatabaseService>(db)
            .AddSingleton<IPreferencesService>(prefs)
            .AddTransient<AccountSecuritySettingsPage>()
            .BuildServiceProvider();
        var elsewhere = new ContentPage();

        var view = await _app.OnMainThread(() =>
        {
            AccountsTestParts.UseAppStyles();
            SettingsNavigationIntent.PendingSection = nameof(AccountSecuritySettingsPage);
            var v = new SettingsView(services);
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = v }, new ShellContent { Content = elsewhere, Route = "elsewhere" } } };
            return Task.FromResult(v);
        });
        AccountSecuritySettingsPage? section = null;
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
            (section = view.FindByName<Grid>("SectionRegion").Children.FirstOrDefault() as AccountSecuritySettingsPage)
                ?.FindByName<Entry>("UsernameEntry").Text == "owner")), "the section never opened");

        // A wrong current password with a new one typed: the section has unsaved edits and says so.
        await _app.OnMainThread(() =>
        {
            section!.FindByName<Entry>("CurrentPasswordEntry").Text = "Wrong-Pass-2026!";
            section.FindByName<Entry>("NewPasswordEntry").Text = "Other-Pass-2026!";
            section.FindByName<Entry>("ConfirmPasswordEntry").Text = "Other-Pass-2026!";
            section.FindByName<Button>("ChangePasswordButton").SendClicked();
            return Task.FromResult(section.IsDirty);
        });
        await PressAsync(AppResources.CurrentPasswordIncorrectMsg, AppResources.OkBtn);
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(!section!.IsPageBusy)), "the message never returned");
        Assert.True(section!.IsDirty);

        // Leaving asks whether to discard the edits, then goes where the user was heading.
        _ = _app.OnMainThread(async () => { await Shell.Current.GoToAsync("//elsewhere"); return 0; });
        await PressAsync(AppResources.SettingsUnsavedChangesBody, AppResources.SettingsDiscardChanges);
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(Shell.Current.CurrentPage == elsewhere)), "the section was never left");
    }

    /// <summary>Waits for the app's dialog with this message and presses its button.</summary>
    private async Task PressAsync(string message, string button)
    {
        Page? dialog = null;
        await AccountsTestParts.Until(() => _app.OnMainThread(() =>
        {
            dialog = Shell.Current.Navigation.ModalStack.LastOrDefault(p => p.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == message));
            return Task.FromResult(dialog is not null);
        }), "no dialog said: " + message);
        await _app.OnMainThread(() =>
        {
            dialog!.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == button).SendClicked();
            return Task.FromResult(0);
        });
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(!Shell.Current.Navigation.ModalStack.Contains(dialog!))), "the dialog stayed open");
    }
}
