using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace CalneRel.Tests.Updates;

/// <summary>
/// The built update helper run as the app runs it: a process with the handoff arguments, in a
/// folder of its own beside a CalneRel.exe whose version the manifest's is newer than; and started
/// by the program itself, from its update page, beside the app in the start's output.
/// </summary>
public sealed class UpdateHelperTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mimenia-updatehelper-").FullName;
    private readonly string _helper;
    private readonly string _artifact;
    private readonly string _log;

    public UpdateHelperTests()
    {
        var built = typeof(UpdateHelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "UpdateHelperTargetPath").Value!;
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(built)!, "mimenia-updatehelper*"))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        _helper = Path.Combine(_dir, "mimenia-updatehelper.dll");

        // The helper reads the installed version from CalneRel.exe beside it: the built app
        // (FileVersion 1.0.0.0) stands in, older than the manifest's 99.0.0.
        File.Copy(typeof(CalneRel.Core.Updates.ReleaseManifestVerifier).Assembly.Location,
            Path.Combine(_dir, "CalneRel.exe"));

        var updates = Directory.CreateDirectory(Path.Combine(_dir, "updates")).FullName;
        _artifact = Path.Combine(updates, "MimeNia-99.0.0-990-windows.exe");
        _log = Path.Combine(updates, "update-handoff.log");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Wrong_arguments_answer_with_the_usage_line_and_exit_2()
    {
        var (code, error) = Run();

        Assert.Equal(2, code);
        Assert.StartsWith("usage: --pid <id> --mutex <name> --artifact <path>", error);
    }

    [Fact]
    public void An_artifact_other_than_the_signed_one_is_refused_with_exit_4_and_recorded()
    {
        var signed = "MimeNia setup, as published"u8.ToArray();
        var other = (byte[])signed.Clone();
        other[^1] ^= 1; // same size, other bytes
        File.WriteAllBytes(_artifact, other);

        var (code, _) = Run(HandoffArgs(signed));

        Assert.Equal(4, code);
        Assert.Contains("REFUSED: the artifact digest does not match the signed manifest", File.ReadAllText(_log));
    }

    [Fact]
    public async Task Install_on_the_update_page_hands_the_verified_release_to_the_helper_beside_the_app_which_ends_with_exit_5_recorded()
    {
        var setup = Path.Combine(_dir, "MimeNia-99.0.0-990-windows.exe");
        File.WriteAllBytes(setup, RandomNumberGenerator.GetBytes(300_000));
        // The release stand-in at the origin the app and its helper are built with (PlanetReleaseBaseUrl).
        using var release = await Ops.StandInServer.StartAsync("ReleaseServer", "--artifact", setup, "--port", "48443");
        using var atk = CalneRel.Stubs.AtkServer.AtkServer.Start();
        var home = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
        Assert.Contains("saw admin created", await Startup.ProgramRun.RunAsync(home, "first-admin " + atk.BaseUrl));

        // Signed in, a backup made: check, download, install. The run ends when the helper has.
        var output = await Startup.ProgramRun.RunAsync(home, "handoff");

        var log = Path.Combine(home, "Contoso Ledger", "Contoso TELRADOR", "Test", "updates", "update-handoff.log");
        Assert.True(File.Exists(log), output);
        var record = File.ReadAllText(log);
        Assert.Contains("handoff requested", record);
        Assert.Contains("starting Setup", record);
        Assert.Contains("REFUSED: the installer could not be started", record);
    }

    /// <summary>
    /// The app's argument set in manifest-signed mode, with a manifest signed by the stand-in
    /// release key for <paramref name="signedArtifact"/>, under the origin and key id the helper
    /// build was stamped with.
    /// </summary>
    private string[] HandoffArgs(byte[] signedArtifact)
    {
        var stamp = Assembly.LoadFile(_helper).GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value!);
        var sha256 = Convert.ToHexString(SHA256.HashData(signedArtifact)).ToLowerInvariant();
        var payload = StubRelease.Payload(
            stamp["PlanetReleaseBaseUrl"] + "stable/windows/" + Path.GetFileName(_artifact), sha256, signedArtifact.Length);
        var manifest = _artifact + ".manifest.json";
        File.WriteAllBytes(manifest,
            StubRelease.Envelope(stamp["PlanetReleaseProdKid"], payload, StubRelease.Sign(payload)));

        return
        [
            "--pid", ExitedProcessId().ToString(),
            "--mutex", @"Local\MimeNia.InstallerGuard.test-" + Guid.NewGuid().ToString("N"),
            "--artifact", _artifact,
            "--sha256", sha256,
            "--size", signedArtifact.Length.ToString(),
            "--publisher-thumbprint", "",
            "--trust-mode", "manifest-signed-user-confirmed",
            "--manifest", manifest,
            "--origin", stamp["PlanetReleaseBaseUrl"],
        ];
    }

    private (int Code, string Error) Run(params string[] args)
    {
        var info = new ProcessStartInfo(DotnetHost())
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(_helper);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // No desktop opener (xdg-open and the like) on the helper's path, so its shell start of the
        // installer fails here whatever the machine has installed.
        info.Environment["PATH"] = _dir;

        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        process.WaitForExit();
        _ = output.Result;
        return (process.ExitCode, error.Result);
    }

    private static int ExitedProcessId()
    {
        using var process = Process.Start(new ProcessStartInfo(DotnetHost(), "--version") { RedirectStandardOutput = true })!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.Id;
    }

    private static string DotnetHost() => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
}
