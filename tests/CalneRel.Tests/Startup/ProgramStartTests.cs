using System.Diagnostics;
using System.Text;
using CalneRel.Resources.Strings;

namespace CalneRel.Tests.Startup;

/// <summary>
/// The program's own start through its head (stubs/HeadlessStart, the README's start command):
/// MauiProgram.CreateMauiApp, the App and its AppShell, OnStart and the startup-state decision, then what
/// a user does in it (StartupHook, run inside the program). Each run is a process of its own, since the
/// real start sets process-wide state (culture, routes, fiscal channel).
/// </summary>
public sealed class ProgramStartTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("calnerel-start-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_home, recursive: true); } catch { }
    }

    [Fact]
    public async Task A_fresh_profile_starts_on_the_welcome_page_with_its_database_created()
    {
        var output = await ProgramRun.RunAsync(_home, "", line => line.StartsWith("route //WelcomePage ", StringComparison.Ordinal));

        Assert.Contains("route //WelcomePage page CalneRel.Views.WelcomePage", output);
        // NeedsInitialSetup is decided on the opened database: the start created it in the fresh Test profile.
        Assert.True(File.Exists(Path.Combine(_home, "Contoso Ledger", "Contoso TELRADOR", "Test", "sefmanager.db")), output);
    }

    [Fact]
    public async Task A_configured_profile_not_signed_in_starts_on_the_login_page_calling_no_outside_host()
    {
        using var atk = CalneRel.Stubs.AtkServer.AtkServer.Start();
        Assert.Contains("saw admin created", await ProgramRun.RunAsync(_home, "first-admin " + atk.BaseUrl));

        var output = await ProgramRun.RunAsync(_home, "", line => line.StartsWith("route //LoginPage ", StringComparison.Ordinal));

        Assert.Contains("route //LoginPage page CalneRel.Views.LoginPage", output);
        // The background work the ready start sets off reaches only the stand-ins on 127.0.0.1.
        Assert.All(output.Split('\n').Where(l => l.StartsWith("host ", StringComparison.Ordinal)),
            l => Assert.Equal("host 127.0.0.1", l.Trim()));
    }

    [Fact]
    public async Task A_language_change_rebuilds_the_shell_which_shows_its_first_page()
    {
        var output = await ProgramRun.RunAsync(_home, "language");

        Assert.Contains("saw rebuilt shell page CalneRel.Views.", output);
    }

    [Fact]
    public async Task The_inspector_page_refuses_a_wrong_passphrase_and_the_stand_in_one_opens_a_confined_session()
    {
        var output = await ProgramRun.RunAsync(_home, "inspector ATK-Inspector-Stand-In-2026");

        Assert.Contains("saw error " + AppResources.AtkOfficialAccessWrongMsg, output);
        Assert.Contains("saw purpose form", output);
        Assert.Contains("saw session //AtkAuditSession", output);
        Assert.Contains("saw after leaving //AtkAuditSession", output);
    }
}

/// <summary>
/// Runs the README's start command on the profile under a data home, with this assembly's StartupHook in
/// the program given its steps, until a line of output satisfies <c>until</c> or the program and what it
/// started have ended; returns the output.
/// </summary>
internal static class ProgramRun
{
    public static async Task<string> RunAsync(string dataHome, string steps, Func<string, bool>? until = null)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The hook is the program's only (-e), not the SDK's.
        foreach (var a in new[] { "run", "--no-build", "--project", Path.Combine(Ops.StandInServer.RepoRoot(), "stubs", "HeadlessStart"),
                     "-e", "DOTNET_STARTUP_HOOKS=" + typeof(StartupHook).Assembly.Location })
            info.ArgumentList.Add(a);
        // A profile of its own: the app's folders and the host's Essentials live under XDG_DATA_HOME.
        info.Environment["XDG_DATA_HOME"] = dataHome;
        info.Environment["CALNEREL_TEST_STEPS"] = steps;
        // No desktop opener (xdg-open and the like) on the program's path, so the update helper's start of
        // the Windows installer fails here whatever the machine has installed.
        info.Environment["PATH"] = dataHome;
        foreach (var name in new[] { "TELRADOR_STRESS_DATA_DIR", "TELRADOR_STRESS_SEED", "TELRADOR_STRESS_BENCH", "TELRADOR_STRESS_OPEN" })
            info.Environment.Remove(name);

        using var process = Process.Start(info)!;
        var output = new StringBuilder();
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            if (until?.Invoke(e.Data) == true) seen.TrySetResult();
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The output ends when the program and the processes it started (the update helper) have ended.
        await Task.WhenAny(seen.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(3)));
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        lock (output) return output.ToString();
    }
}
