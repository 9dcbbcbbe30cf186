// Not a test: .NET runs this inside the program's own process when ProgramRun starts the head
// (stubs/HeadlessStart) with DOTNET_STARTUP_HOOKS naming this assembly. It prints each host name the
// program resolves or requests ("host NAME") and, given CALNEREL_TEST_STEPS, acts in the started program
// as a user would, printing what it sees ("saw ...") and quitting the program at the end.
using System.Diagnostics.Tracing;
using CalneRel;
using CalneRel.HeadlessHost;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

/// <summary>
/// The runtime looks for a type named StartupHook outside any namespace with a static Initialize
/// method, which is why this class and Initialize are not namespaced.
/// </summary>
internal static class StartupHook
{
    /// <summary>
    /// SignUpAsync sets this password and the handoff step signs in with it; handoff creates no
    /// account itself, so it relies on an admin made earlier in the same profile.
    /// </summary>
    private const string Password = "Probe-Admin-Pass-1";

    private static HostListener? _hosts;

    public static void Initialize()
    {
        // The processes the program starts (the update helper) are not the program.
        Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS", null);
        // The listener is created before anything else, so host names looked up during the
        // program's own start are printed too.
        _hosts = new HostListener();
        // Without steps only host lines are printed; with steps the work runs on the thread pool,
        // so Initialize returns and the program's start goes on.
        if (Environment.GetEnvironmentVariable("CALNEREL_TEST_STEPS") is { Length: > 0 } steps)
            _ = Task.Run(() => RunAsync(steps.Split(' ')));
    }

    private static async Task RunAsync(string[] steps)
    {
        try
        {
            // This wait has no limit of its own; it ends once the headless platform is installed
            // and the application has a handler.
            while (!HeadlessPlatform.IsInstalled || Application.Current?.Handler is null)
                await Task.Delay(100);
            var services = Application.Current.Handler.MauiContext!.Services;
            // Waits, for up to a minute, for a shell whose current page is past the LoadingPage.
            var shell = await Until(() => Shell.Current is { CurrentPage: not null and not LoadingPage } s ? s : null);
            // The first word picks the scenario; some scenarios read the second word as their
            // argument.
            switch (steps[0])
            {
                case "first-admin":
                    // Stores the given address under the override preference before the admin is
                    // created.
                    await services.GetRequiredService<IPreferencesService>().SetAsync(CalneRel.Core.AtkEndpointOverride.PreferenceKey, steps[1]);
                    await SignUpAsync(services);
                    break;
                case "language":
                    await SignUpAsync(services);
                    await Ui(() => shell.GoToAsync("//Settings"));
                    var page = await SectionAsync<PreferencesDataSettingsPage>();
                    // A selected item means the page has loaded the current language, so the
                    // change below is made against loaded data.
                    await Until(() => page.FindByName<Picker>("LanguagePicker").SelectedItem);
                    await Ui(() => page.FindByName<Picker>("LanguagePicker").SelectedIndex = 1);
                    await Ui(() => page.FindByName<Button>("SaveButton").SendClicked());
                    // A shell in the first window that differs from the one captured at start is
                    // the rebuilt one.
                    var rebuilt = await Until(() => Application.Current.Windows[0].Page is Shell s && s != shell ? s.CurrentPage : null);
                    Console.WriteLine($"saw rebuilt shell page {rebuilt.GetType().FullName}");
                    break;
                case "inspector":
                    await Ui(() => Button(shell.CurrentPage, AppResources.AtkOfficialAccess).SendClicked());
                    var access = await Until(() => Shell.Current.CurrentPage as AtkInspectorAccessPage);
                    // Type sets the text and then raises Completed, which is what submits the
                    // entry.
                    await Ui(() => Type(access.FindByName<Entry>("PasswordEntry"), "wrong passphrase"));
                    Console.WriteLine("saw error " + await Until(() => access.FindByName<Label>("ErrorLabel") is { IsVisible: true } error ? error.Text : null));
                    await Ui(() => Type(access.FindByName<Entry>("PasswordEntry"), steps[1]));
                    await Until(() => access.FindByName<Border>("FormStep").IsVisible ? access : null);
                    Console.WriteLine("saw purpose form");
                    await Ui(() =>
                    {
                        access.FindByName<Entry>("NameEntry").Text = "Arta Krasniqi";
                        access.FindByName<Entry>("EmployeeIdEntry").Text = "ATK4471";
                        access.FindByName<Entry>("InstitutionEntry").Text = "Administrata Tatimore";
                        access.FindByName<Entry>("ControlNumberEntry").Text = "KC2026117";
                        access.FindByName<Editor>("PurposeEditor").Text = "Kontroll i rregullt i regjistrave fiskale te periudhes se fundit, sipas urdhrit.";
                        Button(access, AppResources.SubmitOpenAuditSession).SendClicked();
                    });
                    // Prints the route the shell is on once the auditor dashboard is shown.
                    Console.WriteLine("saw session " + await Until(() => Shell.Current.CurrentPage is AuditorDashboard ? Shell.Current.CurrentState.Location.OriginalString : null));
                    await Ui(() => Shell.Current.GoToAsync("//Settings"));
                    // Prints where the shell is after leaving the session for Settings.
                    Console.WriteLine("saw after leaving " + await Ui(() => Shell.Current.CurrentState.Location.OriginalString));
                    break;
                case "handoff":
                    var auth = services.GetRequiredService<IAuthenticationService>();
                    Console.WriteLine("saw signed in " + await auth.LoginAsync("admin", Password));
                    var user = await auth.GetCurrentUserAsync();
                    await services.GetRequiredService<CalneRel.Services.Backup.IBackupWorkflow>().RunAsync("Backup-Pass-2026", user!.Id);
                    await Ui(() => shell.GoToAsync("//Settings"));
                    var updates = await SectionAsync<HelpUpdatesSettingsPage>();
                    // The buttons are pressed in order, each only once it is visible and enabled,
                    // since each step makes the next one available.
                    foreach (var name in new[] { "UpdateCheckButton", "UpdateDownloadButton", "UpdateInstallButton" })
                    {
                        var button = await Until(() => updates.FindByName<Button>(name) is { IsVisible: true, IsEnabled: true } b ? b : null);
                        await Ui(() => button.SendClicked());
                    }
                    // The page quits the program once the helper has started; until then its messages are read.
                    for (var shown = ""; ; await Task.Delay(100))
                    {
                        var text = await Ui(() => updates.FindByName<Label>("UpdateMessageLabel").Text ?? "");
                        if (text != shown)
                            Console.WriteLine("saw message " + (shown = text));
                    }
            }
        }
        catch (Exception ex)
        {
            // A failure is printed as output, and the program is still quit below.
            Console.WriteLine("saw failure " + ex);
        }
        // The quit runs after every scenario, on the main thread.
        await Ui(() => Application.Current!.Quit());
    }

    private static async Task SignUpAsync(IServiceProvider services)
    {
        var (ok, reason) = await services.GetRequiredService<IAuthenticationService>()
            .SignUpFirstAdminAsync("admin", Password, "Probe Admin");
        Console.WriteLine(ok ? "saw admin created" : "saw admin refused " + reason);
    }

    /// <summary>The settings section of type T, chosen in the settings view the shell shows.</summary>
    private static async Task<T> SectionAsync<T>() where T : SettingsSection
    {
        var settings = await Until(() => Shell.Current.CurrentPage as SettingsView);
        await Ui(() => settings.GoToSectionAsync(typeof(T).Name));
        // Returns the first hosted child of type T once the section region shows it.
        return await Until(() => settings.FindByName<Grid>("SectionRegion").Children.OfType<T>().FirstOrDefault());
    }

    /// <summary>
    /// Text is set before Completed is raised, so the handler reads the new value.
    /// </summary>
    private static void Type(Entry entry, string text)
    {
        entry.Text = text;
        entry.SendCompleted();
    }

    /// <summary>
    /// First throws if no button under the page carries this text.
    /// </summary>
    private static Button Button(Element page, string text) =>
        page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Runs a function on the main thread and returns its value to the caller's thread.
    /// </summary>
    private static Task<T> Ui<T>(Func<T> work) => MainThread.InvokeOnMainThreadAsync(work);

    /// <summary>
    /// Async work is awaited on the main thread before the returned task completes.
    /// </summary>
    private static Task Ui(Func<Task> work) => MainThread.InvokeOnMainThreadAsync(work);

    private static Task Ui(Action work) => MainThread.InvokeOnMainThreadAsync(work);

    /// <summary>Polls <paramref name="probe"/> on the main thread until it gives a value (one minute at most).</summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        // 600 attempts 100 ms apart give about a minute, plus the time the probes take.
        for (var i = 0; i < 600; i++)
        {
            if (await Ui(probe) is { } found)
                return found;
            await Task.Delay(100);
        }
        throw new TimeoutException("never seen");
    }

    private sealed class HostListener : EventListener
    {
        protected override void OnEventSourceCreated(EventSource source)
        {
            // Only the HTTP and name-resolution sources are enabled, at Informational level.
            if (source.Name is "System.Net.Http" or "System.Net.NameResolution")
                EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // RequestStart carries the host in its second payload slot, and ResolutionStart
            // carries the name being resolved in its first.
            var name = e.EventName switch
            {
                "RequestStart" => e.Payload?[1],
                "ResolutionStart" => e.Payload?[0],
                _ => null,
            };
            if (name != null)
                Console.WriteLine("host " + name);
        }
    }
}
