// The program's start on this machine: the headless host's head, doing what WinUI/App.xaml.cs does on Windows
// and no more. It routes crashes as that head's LogCrash does (CrashIncidentStore, then the crash log), installs
// the headless platform, starts the program (MauiProgram.CreateMauiApp) and runs until Ctrl+C, SIGTERM or the
// program's own Quit. Each time the shell shows another page it prints "route <location> page <type>".
using System.Runtime.InteropServices;
using CalneRel;
using CalneRel.HeadlessHost;
using CalneRel.Services;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;

var crashLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CalneRel_crash.log");
void LogCrash(string source, Exception? ex)
{
    string? build = null;
    try { build = InstalledBuildReader.Current().BuildNumber?.ToString(); } catch { }
    try { CrashIncidentStore.Record(source, ex, AppVersionDisplay.Current(), build); } catch { }
    try { File.AppendAllText(crashLogPath, $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] ====\n{ex}\n\n"); } catch { }
}
HeadlessPlatform.UnhandledException += ex => LogCrash("HeadlessHost.UnhandledException", ex);
AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);
TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("UnobservedTaskException", e.Exception); e.SetObserved(); };

var stop = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
HeadlessPlatform.QuitRequested += () => stop.TrySetResult();

HeadlessPlatform.Install(typeof(MauiProgram).Assembly);
var window = HeadlessPlatform.Start(MauiProgram.CreateMauiApp);

var shown = "";
void Print(Shell shell)
{
    var line = $"route {shell.CurrentState?.Location} page {shell.CurrentPage?.GetType().FullName}";
    if (line != shown)
        Console.WriteLine(shown = line);
}
void Watch(Page? page)
{
    if (page is not Shell shell)
        return;
    shell.Navigated += (_, _) => Print(shell);
    Print(shell);
}
await MainThread.InvokeOnMainThreadAsync(() =>
{
    window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) Watch(window.Page); };
    Watch(window.Page);
});
await stop.Task;
return 0;
