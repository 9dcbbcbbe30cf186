// Test harness, not part of the program: tests/CalneRel.Tests/Startup runs it as a child process. It starts the
// real program as its Windows head does (MauiProgram.CreateMauiApp on the headless host, the first window, OnStart),
// in a process of its own so the program's process-wide state (culture, routes, channel) stays out of the test
// process. It waits until the start has left LoadingPage and prints what came up, one "name value" per line:
// app, shell, route, page. A start that throws ends the process with the exception on stderr.
using CalneRel;
using CalneRel.HeadlessHost;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

HeadlessPlatform.Install(typeof(MauiProgram).Assembly);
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
