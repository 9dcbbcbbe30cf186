/*
 * Drives a SettingsView built over a hand-made service container and checks which section its
 * "SectionRegion" grid hosts and what that section shows. The tests open a section in one of two
 * ways: by pressing the rail item, or by setting SettingsNavigationIntent.PendingSection before
 * the view is built. They then move between routes with GoToSectionAsync or Shell navigation.
 * Every UI step runs through the fixture's OnMainThread, and because sections load asynchronously
 * the tests poll with AccountsTestParts.Until. PressAsync answers the modal dialogs the sections
 * raise by finding them through their message text.
 */
using System.Reflection;
using CalneRel.Core.Accounts;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Tests.Accounts;
using CalneRel.Tests.Connector;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;
using CalneRel.Views;

namespace CalneRel.Tests.Settings;

/// <summary>
/// The settings shell over a container holding its sections, as MauiProgram registers them: a
/// section is resolved once, hosted by the shell and activated when it is chosen.
/// </summary>
[Collection("Headless")]
public sealed class SettingsViewTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own profile folder, which
    /// is released in Dispose.
    /// </summary>
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    /// <summary>
    /// The fixture supplies the window and the main-thread dispatch that every UI step below goes
    /// through.
    /// </summary>
    public SettingsViewTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        PasswordChangeGate.Satisfied();
        // Closes the profile's database if one was opened, restores the previous override variable
        // and deletes the temp folder.
        _profile.Dispose();
    }

    [Fact]
    public async Task SectionChosenInTheRail_IsResolvedHostedAndActivated_ThenKept()
    {
        // The auth service is built over the till's own database, so the admin signed up here is
        // in the database the connector section reads.
        var till = await ConnectorTill.BuildAsync(_profile);
        var (auth, _, _) = AccountsTestParts.Build(_profile, till.Db);
        // A signed-up admin is in place before the view opens, and the test stops here if sign-up
        // is refused.
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        // ConnectorSettingsPage and what it is built from, as MauiProgram registers them.
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IPreferencesService>(till.Prefs)
            .AddSingleton<IDatabaseService>(till.Db)
            .AddSingleton<ISqliteConnectionProvider>(till.Db)
            .AddSingleton<IHttpServerService>(new HttpServerService(new JsonReceiptParser(), till.Prefs, till.Intake))
            .AddSingleton<IConnectorFileDropService>(till.FileDrop)
            .AddSingleton<IFileWatcherService>(new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), null!, null!, null!,
                till.Db, null!, till.FileDrop))
            .AddSingleton<IFolderPickerService, FolderPickerService>()
            .AddSingleton<IConnectorDiagnostics, ConnectorDiagnostics>()
            .AddSingleton<ISalesAgentConsentService, DefaultSalesAgentConsentService>()
            .AddSingleton<IIntegrationInboxRepository>(till.Inbox)
            .AddSingleton<IIntegrationProcessor>(till.Processor)
            .AddSingleton<ISalesChannelService>(till.Channel)
            .AddSingleton<IAlertService, AlertService>()
            .AddSingleton<IToastService, ToastService>()
            .AddTransient<ConnectorActivityViewModel>()
            .AddTransient<ConnectorProblemsViewModel>()
            .AddTransient<ConnectorSettingsPage>()
            .BuildServiceProvider();

        var view = await _app.OnMainThread(() =>
        {
            // Styles are applied on the main thread before the view is built, like every other UI
            // step here.
            AccountsTestParts.UseAppStyles();
            var v = new SettingsView(services);
            var item = v.FindByName<SettingsNavigationRail>("Rail").FindByName<Border>("ConnectorButton");
            // The tap MAUI's platform would send to the rail item.
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(item.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), [item, null]);
            // The view is returned without waiting for the section to load, which is why the
            // section's appearance is polled below.
            return Task.FromResult(v);
        });
        // The probe assigns this variable, so the later assertions can compare it by reference
        // with what the second navigation finds.
        ConnectorSettingsPage? first = null;
        // Activated: a till whose sales are entered in the app offers to hand them to an external system.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
            (first = view.FindByName<Grid>("SectionRegion").Children.SingleOrDefault() as ConnectorSettingsPage)
                ?.FindByName<Button>("ChannelActivateBtn").IsVisible == true)), "the connector section never opened");

        // Both routes are awaited in order, and Single then fails if the unknown route added a
        // child or emptied the region.
        var again = await _app.OnMainThread(async () =>
        {
            // An unknown route leaves the section on screen.
            await view.GoToSectionAsync("NoSuchSection");
            // ConnectorSettingsPage is registered transient, so getting the same instance back at
            // the assertion below shows the view keeps the section it resolved on the tap instead
            // of asking the container again.
            await view.GoToSectionAsync(nameof(ConnectorSettingsPage));
            return view.FindByName<Grid>("SectionRegion").Children.Single();
        });

        Assert.Same(first, again);
        // The hosted section records the view that hosts it.
        Assert.Same(view, first!.HostPage);
        // No server was started in this test, so the section reports the HTTP intake as offline.
        Assert.Equal(AppResources.ConnectorHttpOffline, await _app.OnMainThread(() => Task.FromResult(first.FindByName<Label>("HttpOnlineLabel").Text)));
    }

    [Fact]
    public async Task MessageFromASectionWithUnsavedEdits_ShowsAndReturns_ThenTheSectionCanBeLeft()
    {
        // This test needs no till: only the auth, database and preferences the account section is
        // built from.
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IDatabaseService>(db)
            .AddSingleton<IPreferencesService>(prefs)
            .AddTransient<AccountSecuritySettingsPage>()
            .BuildServiceProvider();
        // A second Shell destination gives leaving somewhere to go and a page to compare
        // Shell.Current.CurrentPage with.
        var elsewhere = new ContentPage();

        var view = await _app.OnMainThread(() =>
        {
            AccountsTestParts.UseAppStyles();
            // The intent is set before the view is constructed, so the view opens on this section
            // without a rail tap.
            SettingsNavigationIntent.PendingSection = nameof(AccountSecuritySettingsPage);
            var v = new SettingsView(services);
            // The view is hosted in a Shell so that Shell.Current exists, both for GoToAsync and
            // for PressAsync, which reads Shell.Current's modal stack.
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = v }, new ShellContent { Content = elsewhere, Route = "elsewhere" } } };
            return Task.FromResult(v);
        });
        AccountSecuritySettingsPage? section = null;
        // The username showing the signed-up admin means the section has loaded its data, not just
        // been added to the region.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
            (section = view.FindByName<Grid>("SectionRegion").Children.FirstOrDefault() as AccountSecuritySettingsPage)
                ?.FindByName<Entry>("UsernameEntry").Text == "owner")), "the section never opened");

        // A wrong current password with a new one typed: the section has unsaved edits and says so.
        await _app.OnMainThread(() =>
        {
            section!.FindByName<Entry>("CurrentPasswordEntry").Text = "Wrong-Pass-2026!";
            section.FindByName<Entry>("NewPasswordEntry").Text = "Other-Pass-2026!";
            section.FindByName<Entry>("ConfirmPasswordEntry").Text = "Other-Pass-2026!";
            // The click starts the change with a wrong current password, so it must fail and leave
            // the typed passwords in place.
            section.FindByName<Button>("ChangePasswordButton").SendClicked();
            return Task.FromResult(section.IsDirty);
        });
        // The failure is reported in a dialog that waits for OK before the section goes on.
        await PressAsync(AppResources.CurrentPasswordIncorrectMsg, AppResources.OkBtn);
        // IsPageBusy going false means the change attempt has finished now that the message is
        // closed.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(!section!.IsPageBusy)), "the message never returned");
        // The failed attempt keeps the edits, so the section still counts as dirty when it is left
        // below.
        Assert.True(section!.IsDirty);

        // Leaving asks whether to discard the edits, then goes where the user was heading.
        _ = _app.OnMainThread(async () => { await Shell.Current.GoToAsync("//elsewhere"); return 0; });
        // The navigation started on the line above is not awaited, because the unsaved-changes
        // prompt holds it up; it can complete only after this press chooses Discard.
        await PressAsync(AppResources.SettingsUnsavedChangesBody, AppResources.SettingsDiscardChanges);
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(Shell.Current.CurrentPage == elsewhere)), "the section was never left");
    }

    [Fact]
    public async Task SectionLeftWithSettings_IsActivatedAgainOnReturn()
    {
        var till = await ConnectorTill.BuildAsync(_profile);
        var (auth, _, _) = AccountsTestParts.Build(_profile, till.Db);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        // The server is kept in a variable so the test can start and stop it itself while Settings
        // is not on screen.
        var http = new HttpServerService(new JsonReceiptParser(), till.Prefs, till.Intake);
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IPreferencesService>(till.Prefs)
            .AddSingleton<IDatabaseService>(till.Db)
            .AddSingleton<ISqliteConnectionProvider>(till.Db)
            .AddSingleton<IHttpServerService>(http)
            .AddSingleton<IConnectorFileDropService>(till.FileDrop)
            .AddSingleton<IFileWatcherService>(new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), null!, null!, null!,
                till.Db, null!, till.FileDrop))
            .AddSingleton<IFolderPickerService, FolderPickerService>()
            .AddSingleton<IConnectorDiagnostics, ConnectorDiagnostics>()
            .AddSingleton<ISalesAgentConsentService, DefaultSalesAgentConsentService>()
            .AddSingleton<IIntegrationInboxRepository>(till.Inbox)
            .AddSingleton<IIntegrationProcessor>(till.Processor)
            .AddSingleton<ISalesChannelService>(till.Channel)
            .AddSingleton<IAlertService, AlertService>()
            .AddSingleton<IToastService, ToastService>()
            .AddTransient<ConnectorActivityViewModel>()
            .AddTransient<ConnectorProblemsViewModel>()
            .AddTransient<ConnectorSettingsPage>()
            .BuildServiceProvider();
        var elsewhere = new ContentPage();

        var view = await _app.OnMainThread(() =>
        {
            AccountsTestParts.UseAppStyles();
            // The intent opens the connector section directly, with no rail tap.
            SettingsNavigationIntent.PendingSection = nameof(ConnectorSettingsPage);
            var v = new SettingsView(services);
            // Named routes let GoToAsync("//settings") return to this same view rather than to a
            // new one.
            _app.Window.Page = new Shell { Items = { new ShellContent { Content = v, Route = "settings" }, new ShellContent { Content = elsewhere, Route = "elsewhere" } } };
            return Task.FromResult(v);
        });
        // The label is captured once and read again after the return, so the online text must
        // appear on this same instance, which means the same section was activated again, not
        // rebuilt.
        Label? online = null;
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
            (online = (view.FindByName<Grid>("SectionRegion").Children.FirstOrDefault() as ConnectorSettingsPage)?.FindByName<Label>("HttpOnlineLabel"))
                ?.Text == AppResources.ConnectorHttpOffline)), "the connector section never opened");

        // The local server starts while the user is elsewhere; back in Settings the section shows it.
        await _app.OnMainThread(async () => { await Shell.Current.GoToAsync("//elsewhere"); return 0; });
        // The server starts only after Settings has been left, so the section can learn of it only
        // by being activated again.
        await http.StartAsync(ConnectorTill.FreePort());
        // The try/finally stops the server even when the wait below times out.
        try
        {
            await _app.OnMainThread(async () => { await Shell.Current.GoToAsync("//settings"); return 0; });
            await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(online!.Text == AppResources.ConnectorHttpOnline)),
                "the section was not activated again");
        }
        finally
        {
            // Stops the server whether or not the section showed it online.
            await http.StopAsync();
        }
    }

    /// <summary>Waits for the app's dialog with this message and presses its button.</summary>
    private async Task PressAsync(string message, string button)
    {
        // The probe assigns this variable, so the steps below act on the dialog it found.
        Page? dialog = null;
        await AccountsTestParts.Until(() => _app.OnMainThread(() =>
        {
            // Takes the topmost modal page on the shell's stack that has a label whose text equals
            // the message exactly.
            dialog = Shell.Current.Navigation.ModalStack.LastOrDefault(p => p.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == message));
            return Task.FromResult(dialog is not null);
        }), "no dialog said: " + message);
        await _app.OnMainThread(() =>
        {
            // Single throws unless exactly one button in the dialog carries this text.
            dialog!.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == button).SendClicked();
            return Task.FromResult(0);
        });
        // Waits for the dialog to leave the modal stack, so the next search cannot find it again.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(!Shell.Current.Navigation.ModalStack.Contains(dialog!))), "the dialog stayed open");
    }
}
