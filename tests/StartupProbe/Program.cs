// Test harness, not part of the program: tests/CalneRel.Tests/Startup runs it as a child process. It starts the
// real program as its Windows head does (MauiProgram.CreateMauiApp on the headless host, the first window, OnStart),
// in a process of its own so the program's process-wide state (culture, routes, channel) stays out of the test
// process. It waits until the start has left LoadingPage and prints what came up, one "name value" per line:
// app, shell, route, page. A start that throws ends the process with the exception on stderr.
// With the argument "first-admin" it instead signs up the profile's first administrator through the program's own
// AuthenticationService (and, given a URL after it, points the ATK endpoint override at it through the program's
// IPreferencesService) and exits, so a later start finds a configured profile. Each outgoing host name the process
// resolves or requests is printed as "host NAME".
using CalneRel;
using CalneRel.HeadlessHost;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.Tracing;

using var hosts = new HostListener();
HeadlessPlatform.Install(typeof(MauiProgram).Assembly);
if (args.Length > 0 && args[0] == "first-admin")
{
    var app = MauiProgram.CreateMauiApp();
    if (args.Length > 1)
        await app.Services.GetRequiredService<CalneRel.Services.Interfaces.IPreferencesService>()
            .SetAsync(CalneRel.Core.AtkEndpointOverride.PreferenceKey, args[1]);
    var (ok, reason) = await app.Services.GetRequiredService<CalneRel.Services.Interfaces.IAuthenticationService>()
        .SignUpFirstAdminAsync("admin", "Probe-Admin-Pass-1", "Probe Admin");
    Console.WriteLine(ok ? "admin created" : "admin refused " + reason);
    return ok ? 0 : 1;
}
var window = HeadlessPlatform.Start(MauiProgram.CreateMauiApp);

var deadline = DateTime.UtcNow.AddSeconds(args.Length > 0 && int.TryParse(args[0], out var s) ? s : 60);
(string App, string Shell, string Route, string Page) seen = ("", "", "", "");
while (DateTime.UtcNow < deadline)
{
    seen = await MainThread.InvokeOnMainThreadAsync(() => (
        Application.Current?.GetType().FullName ?? "",
        window.Page?.GetType().FullName ?? "",
        Shell.Current?.CurrentState?.Location?.OriginalString ?? "",
        Shell.Current?.CurrentPage?.GetType().FullName ?? ""));
    if (seen.Page.Length > 0 && !seen.Page.EndsWith(".LoadingPage", StringComparison.Ordinal))
        break;
    await Task.Delay(100);
}

Console.WriteLine("app " + seen.App);
Console.WriteLine("shell " + seen.Shell);
Console.WriteLine("route " + seen.Route);
Console.WriteLine("page " + seen.Page);
return 0;

sealed class HostListener : EventListener
{
    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name is "System.Net.Http" or "System.Net.NameResolution")
            EnableEvents(source, EventLevel.Informational);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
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
