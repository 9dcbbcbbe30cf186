using System.Diagnostics;
using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

public sealed record UpdateHandoffResult
{
    public required bool Started { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// Starting the helper means this process must exit; the helper gets this process ID and
    /// presumably waits for it.
    /// </summary>
    public bool ShouldExitApplication => Started;

    public static UpdateHandoffResult Ok()
        => new() { Started = true, Code = "update.ready_to_install" };
    public static UpdateHandoffResult Fail(string code)
        => new() { Started = false, Code = code };
}

/// <summary>
/// Hands a verified artifact off to the trusted update helper that ships next
/// to this executable.
/// </summary>
public sealed class UpdateInstaller : IUpdateInstaller
{
    private readonly IReleaseArtifactDownloader _artifacts;
    private readonly ReleaseUpdateOptions _options;

    public UpdateInstaller(IReleaseArtifactDownloader artifacts, ReleaseUpdateOptions options)
    {
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public bool CanInstall => true;

    public async Task<UpdateHandoffResult> HandOffAsync(ReleaseManifestPayload payload,
        UpdateInstallApproval approval,
        Func<CancellationToken, Task<bool>>? releaseResources = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(approval);
        // CanInstall is always true here, so this refusal cannot currently occur.
        if (!CanInstall) return UpdateHandoffResult.Fail("update.platform_cannot_install");

        // The caller should already have verified the artifact bytes. This
        // method still re-reads the exact local file and re-verifies it
        // immediately before anything is handed off.
        var local = await _artifacts.VerifyOnDiskAsync(payload, ct).ConfigureAwait(false);
        if (!local.Ok) return UpdateHandoffResult.Fail(local.Code);
        var path = local.FilePath;

        var trusted = CalneRel.Core.Updates.UpdateInstallTrustPolicy.Evaluate(new UpdateInstallContext
        {
            Mode = _options.InstallTrust,
            PublisherThumbprint = _options.WindowsPublisherThumbprint,
            AuthenticodeRefusal = VerifyPlatformAuthenticity(path),
            HasOrigin = _options.HasOrigin,
            HasTrustedKeys = !string.IsNullOrWhiteSpace(_options.ReleaseKeyId),
            TrustedKeySpkiConfigured = _options.ReleaseKeySpkiB64,
            ManifestSignatureVerified = approval.ManifestSignatureVerified,
            ArtifactDigestVerified = true,
            Platform = payload.Platform,
            Channel = payload.Channel,
            IsNewerThanInstalled = approval.IsNewerThanInstalled,
            UserConfirmed = approval.UserConfirmed
        });
        // A non-null policy result is a refusal code and ends the handoff.
        if (trusted is not null) return UpdateHandoffResult.Fail(trusted);

        var helperRefusal = VerifyWindowsBootstrapper();
        if (helperRefusal is not null) return UpdateHandoffResult.Fail(helperRefusal);

        if (_options.InstallTrust == UpdateInstallTrust.ManifestSignedUserConfirmed)
        {
            // This trust mode cannot proceed without the signed manifest envelope.
            if (approval.SignedEnvelopeUtf8 is not { Length: > 0 })
                return UpdateHandoffResult.Fail("update.install_trust_manifest_unverified");
        }

        // Resources are released only after every check has passed, so a refused install leaves
        // the app running normally.
        if (releaseResources is not null)
        {
            bool released;
            try { released = await releaseResources(ct).ConfigureAwait(false); }
            catch (Exception)
            {
                released = false;
            }
            // A callback that throws is treated like one that returned false.
            if (!released) return UpdateHandoffResult.Fail("update.resources_not_released");
        }

        return Start(path, payload, approval);
    }

    /// <summary>
    /// Authenticode check of the downloaded artifact against the pinned publisher.
    /// </summary>
    private string VerifyPlatformAuthenticity(string path)
        => WindowsAuthenticode.Verify(path, _options.WindowsPublisherThumbprint);

    /// <summary>
    /// Refuses a helper that is absent or otherwise untrusted.
    /// </summary>
    private string? VerifyWindowsBootstrapper()
    {
        var path = WindowsBootstrapperPath();
        if (!File.Exists(path)) return "update.bootstrapper_not_started";
        if (_options.InstallTrust == UpdateInstallTrust.ManifestSignedUserConfirmed)
        {
            // In this trust mode the helper executable has no Authenticode
            // requirement; the artifact is proven by SHA256 and the signed
            // manifest envelope.
            return null;
        }
        // Any non-null Authenticode result is a refusal; the specific reason is replaced with one
        // code.
        return WindowsAuthenticode.Verify(path, _options.WindowsPublisherThumbprint) is null
            ? null
            : "update.bootstrapper_untrusted";
    }

    /// <summary>
    /// Writes the data-only manifest envelope beside the artifact. It is
    /// not a secret and not trust state.
    /// </summary>
    /// <returns>the absolute envelope path, or null if it can't be written</returns>
    private static string? WriteEnvelopeBesideArtifact(string artifactPath,
        byte[]? envelope)
    {
        // A null or empty envelope writes no file.
        if (envelope is not { Length: > 0 }) return null;
        try
        {
            // The envelope sits beside the artifact with a fixed suffix, so the helper gets its
            // path through --manifest.
            var target = artifactPath + ".manifest.json";
            File.WriteAllBytes(target, envelope);
            return target;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any mode not listed, including a disabled one, is passed to the helper as "disabled".
    /// </summary>
    private static string TrustModeToken(UpdateInstallTrust mode) => mode switch
    {
        UpdateInstallTrust.AuthenticodePinned => "authenticode-pinned",
        UpdateInstallTrust.ManifestSignedUserConfirmed => "manifest-signed-user-confirmed",
        _ => "disabled"
    };

    /// <summary>
    /// Trusted helper at a fixed path next to this executable; never the
    /// downloaded artifact's folder.
    /// </summary>
    private static string WindowsBootstrapperPath()
        => Path.Combine(AppContext.BaseDirectory, "mimenia-updatehelper.exe");

    private UpdateHandoffResult Start(string path, ReleaseManifestPayload payload,
        UpdateInstallApproval approval)
    {
        try
        {
            var helper = WindowsBootstrapperPath();

            // The helper is checked again just before it is started, narrowing the window between
            // the check and the process start.
            var helperRefusal = VerifyWindowsBootstrapper();
            if (helperRefusal != null) return UpdateHandoffResult.Fail(helperRefusal);

            var startInfo = new ProcessStartInfo
            {
                FileName = helper,
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = AppContext.BaseDirectory
            };

            var manifestPath = WriteEnvelopeBesideArtifact(path, approval.SignedEnvelopeUtf8);
            // Refuse before the helper starts: without an envelope the
            // manifest-signed mode refuses every install.
            if (_options.InstallTrust == UpdateInstallTrust.ManifestSignedUserConfirmed
                && manifestPath is null)
                return UpdateHandoffResult.Fail("update.install_trust_manifest_unverified");

            // Arguments are passed as a list, never one interpolated command
            // line, so spaces or delimiters in a download path are ordinary data.
            string[] arguments =
            {
                "--pid", Environment.ProcessId.ToString(),
                "--mutex", "Local\\MimeNia.InstallerGuard.v1",
                "--artifact", path,
                "--sha256", payload.ArtifactSha256,
                "--size", payload.ArtifactSizeBytes.ToString(),
                "--publisher-thumbprint", _options.WindowsPublisherThumbprint,
                "--trust-mode", TrustModeToken(_options.InstallTrust),
                "--manifest", manifestPath ?? ""
            };

            foreach (var a in arguments) startInfo.ArgumentList.Add(a);
            var baseUrl = _options.BaseUrl;
            // The origin is appended after the fixed list, always as the final flag and value
            // pair.
            startInfo.ArgumentList.Add("--origin");
            startInfo.ArgumentList.Add(baseUrl);

            var process = Process.Start(startInfo);
            // Process.Start can return null without throwing; that counts as not started.
            return process == null
                ? UpdateHandoffResult.Fail("update.bootstrapper_not_started")
                : UpdateHandoffResult.Ok();
        }
        catch (Exception)
        {
            return UpdateHandoffResult.Fail("update.bootstrapper_not_started");
        }
    }
}

/// <summary>
/// Small value model for the optional unattended preparation step.
/// </summary>
public sealed class UpdatePreparation
{
    public required bool Ok { get; init; }
    public required string Code { get; init; }

    /// <summary>
    /// These internal fields keep what preparation paused, presumably so it can be brought back
    /// afterwards.
    /// </summary>
    internal bool GateTaken { get; init; }
    internal bool HttpWasRunning { get; init; }
    internal int HttpPort { get; init; }
    internal bool WatcherWasWatching { get; init; }
    internal string WatchedFolder { get; init; } = "";

    public static UpdatePreparation Failed(string code) => new()
    {
        Ok = false,
        Code = code
    };
}
