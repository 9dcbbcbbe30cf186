using System.Security.Cryptography;
using CalneRel.Core.Updates;
using CalneRel.Services.Updates;
using CalneRel.Tests.Updates;

namespace CalneRel.Tests.Ops;

/// <summary>
/// An update check as the Help/Updates page runs it, against the release-server stand-in: the
/// signed manifest is fetched and verified against the pinned release key, the installed build is
/// found older, and the artifact is downloaded and checked against the signed size and SHA-256.
/// </summary>
public sealed class UpdateCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calnerel-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The installed build as InstalledBuildReader reads it; the test build of the app carries no
    /// TelradorApplicationVersion stamp, so the build number a release build would have is given here.
    /// </summary>
    private static InstalledBuild Installed() => InstalledBuildReader.Current() with { BuildNumber = 100 };

    private static ReleaseUpdateOptions Options(string baseUrl) => new()
    {
        BaseUrl = baseUrl,
        ReleaseKeyId = "stub-release-v1",
        ReleaseKeySpkiB64 = StubRelease.SpkiB64(),
        InstallTrust = UpdateInstallTrust.ManifestSignedUserConfirmed,
    };

    [Fact]
    public async Task A_newer_signed_release_is_found_downloaded_and_hash_checked()
    {
        var published = RandomNumberGenerator.GetBytes(300_000);
        var setup = Path.Combine(_dir, "MimeNia-setup.exe");
        await File.WriteAllBytesAsync(setup, published);
        using var server = await StandInServer.StartAsync("ReleaseServer", "--artifact", setup);
        var options = Options(server.BaseUrl);
        var keys = ReleaseKeyLoader.FromPairs(options.ReleaseKeyId, options.ReleaseKeySpkiB64).Registry;
        var check = new UpdateCheckService(new ReleaseManifestClient(options), keys, options, Installed);
        var downloader = new ReleaseArtifactDownloader(options, Path.Combine(_dir, "updates"));

        var decision = await check.CheckAsync();
        var download = await downloader.DownloadAsync(decision.Manifest!);

        Assert.True(decision.IsInstallable, decision.Code);
        Assert.Equal("stub-release-v1", decision.KeyId);
        Assert.Equal(new Version(99, 0, 0), decision.Manifest!.VersionDisplay);
        Assert.True(download.Ok, download.Code);
        Assert.Equal(published, await File.ReadAllBytesAsync(download.FilePath!));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(published)), download.Sha256);
    }

    [Fact]
    public async Task A_release_signed_by_a_key_the_app_does_not_pin_is_not_offered()
    {
        var setup = Path.Combine(_dir, "MimeNia-setup.exe");
        await File.WriteAllBytesAsync(setup, RandomNumberGenerator.GetBytes(1000));
        using var server = await StandInServer.StartAsync("ReleaseServer", "--artifact", setup);
        var options = Options(server.BaseUrl);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = ReleaseKeyLoader.FromPairs(options.ReleaseKeyId, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())).Registry;

        var decision = await new UpdateCheckService(new ReleaseManifestClient(options), keys, options, Installed).CheckAsync();

        Assert.False(decision.IsInstallable);
        Assert.Null(decision.Manifest);
        Assert.Equal("update.bad_signature", decision.Code);
    }

    [Fact]
    public void An_authenticode_pinned_install_needs_the_verified_manifest_and_artifact_besides_the_signer()
    {
        // As UpdateInstaller.HandOffAsync builds it: a configured publisher whose signature the OS accepted.
        var signed = new UpdateInstallContext
        {
            Mode = UpdateInstallTrust.AuthenticodePinned,
            PublisherThumbprint = new string('A', 40),
            AuthenticodeRefusal = null,
            ArtifactDigestVerified = true,
        };

        Assert.Equal("update.install_trust_manifest_unverified", UpdateInstallTrustPolicy.Evaluate(signed));
        Assert.Equal("update.install_trust_artifact_unverified",
            UpdateInstallTrustPolicy.Evaluate(signed with { ManifestSignatureVerified = true, ArtifactDigestVerified = false }));
        Assert.Null(UpdateInstallTrustPolicy.Evaluate(signed with { ManifestSignatureVerified = true }));
    }
}
