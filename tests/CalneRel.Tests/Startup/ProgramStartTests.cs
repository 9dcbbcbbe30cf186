using System.Diagnostics;

namespace CalneRel.Tests.Startup;

/// <summary>
/// The program's own start, as its head joins it: MauiProgram.CreateMauiApp, the App and its AppShell,
/// OnStart and the startup-state decision. It runs in a child process (tests/StartupProbe), since the real
/// start sets process-wide state (culture, routes, fiscal channel) and the shared "Headless" fixture
/// already holds this process's application.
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
        var (exit, output) = await RunProbeAsync(_home);

        Assert.True(exit == 0, output);
        Assert.Contains("app CalneRel.App", output);
        Assert.Contains("shell CalneRel.AppShell", output);
        Assert.Contains("route //WelcomePage", output);
        Assert.Contains("page CalneRel.Views.WelcomePage", output);
        // NeedsInitialSetup is decided on the opened database: the start created it in the fresh Test profile.
        Assert.True(File.Exists(Path.Combine(_home, "Contoso Ledger", "Contoso TELRADOR", "Test", "sefmanager.db")), output);
    }

    [Fact]
    public async Task A_configured_profile_not_signed_in_starts_on_the_login_page_calling_no_outside_host()
    {
        using var atk = CalneRel.Stubs.AtkServer.AtkServer.Start();
        var (made, madeOutput) = await RunProbeAsync(_home, "first-admin", atk.BaseUrl);
        Assert.True(made == 0, madeOutput);

        var (exit, output) = await RunProbeAsync(_home);

        Assert.True(exit == 0, output);
        Assert.Contains("route //LoginPage", output);
        Assert.Contains("page CalneRel.Views.LoginPage", output);
        // The background work the ready start sets off reaches only the stand-ins on 127.0.0.1.
        Assert.All(output.Split('\n').Where(l => l.StartsWith("host ", StringComparison.Ordinal)),
            l => Assert.Equal("host 127.0.0.1", l.Trim()));
    }

    private static async Task<(int Exit, string Output)> RunProbeAsync(string dataHome, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var a in new[] { "run", "--no-build", "--project", Path.Combine(Ops.StandInServer.RepoRoot(), "tests", "StartupProbe") }.Concat(args))
            info.ArgumentList.Add(a);
        // A fresh profile: the app's folders and the host's Essentials live under XDG_DATA_HOME.
        info.Environment["XDG_DATA_HOME"] = dataHome;
        foreach (var name in new[] { "TELRADOR_STRESS_DATA_DIR", "TELRADOR_STRESS_SEED", "TELRADOR_STRESS_BENCH", "TELRADOR_STRESS_OPEN" })
            info.Environment.Remove(name);

        using var process = Process.Start(info)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
        }
        return (process.HasExited ? process.ExitCode : -1, await stdout + await stderr);
    }
}
