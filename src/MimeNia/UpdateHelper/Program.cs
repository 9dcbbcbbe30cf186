using System.Diagnostics;
using System.Text.Json;
using CalneRel.Core.Updates;
using CalneRel.Services.Updates;

namespace MimeNia.UpdateHelper;

/// <summary>
/// The handoff worker. It waits for the application instance to leave, then starts
/// the prepared installer. It re-verifies the artifact first and ends, always, in
/// a written record, so the install can never be left silently dangling.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Parsed, fully resolved arguments for one handoff. Paths are absolute, so later checks and
    /// the start read the same file whatever the working directory.
    /// </summary>
    private sealed record Options
    {
        public required int ProcessId { get; init; }
        public required string MutexName { get; init; }
        public required string ArtifactPath { get; init; }
        public required string Sha256 { get; init; }
        public required long SizeBytes { get; init; }

        /// <summary>SHA-1 thumbprint carried over from this build's own stamp.</summary>
        public required string PublisherThumbprint { get; init; }

        /// <summary>How the helper decides an artifact may be started.</summary>
        public required UpdateInstallTrust TrustMode { get; init; }

        /// <summary>
        /// Absolute path of the signed manifest, for a signed trust mode. Empty when
        /// the build stamped Authenticode, whose proof is the artifact itself.
        /// </summary>
        public required string ManifestPath { get; init; }

        /// <summary>
        /// Arguments are read as flag/value pairs. With an odd count the last flag is dropped, and
        /// a repeated flag keeps its last value. Returns false with a message on the first required
        /// flag that is missing or out of range.
        /// </summary>
        public static bool TryParse(string[] args, out Options? options, out string error)
        {
            options = null;
            error = "";
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Flags are matched ordinally and case-sensitively, so "--PID" is not "--pid". Any
            // flag that is not recognised is stored and ignored.
            for (var i = 0; i + 1 < args.Length; i += 2) map[args[i]] = args[i + 1];

            // Zero and negative ids are refused, and so is a non-numeric one. Only this refusal
            // prints the full usage line.
            if (!map.TryGetValue("--pid", out var pidText) || !int.TryParse(pidText, out var pid) || pid <= 0)
            { error = "usage: --pid <id> --mutex <name> --artifact <path> --sha256 <hex> --size <bytes> --publisher-thumbprint <sha1>"; return false; }
            if (!map.TryGetValue("--artifact", out var artifact) || string.IsNullOrWhiteSpace(artifact))
            { error = "--artifact is required"; return false; }
            // Only the length is checked here, not whether the characters are hex. A 64-character
            // non-hex value passes parsing, and the later case-insensitive comparison then refuses
            // it.
            if (!map.TryGetValue("--sha256", out var sha) || sha.Length != 64)
            { error = "--sha256 must be 64 hex characters"; return false; }
            if (!map.TryGetValue("--size", out var sizeText) || !long.TryParse(sizeText, out var size) || size <= 0)
            { error = "--size must be a positive byte count"; return false; }

            // The mutex, manifest and thumbprint are optional at parse time. When one is absent it
            // becomes an empty string, never null.
            map.TryGetValue("--mutex", out var mutex);
            map.TryGetValue("--trust-mode", out var trustText);
            // An absent or unreadable mode is `disabled`, which refuses every
            // artifact. Older hosts that never learned the flag are therefore
            // refused, never silently granted Authenticode semantics they did not ask for.
            var trust = UpdateInstallTrustPolicy.Parse(trustText);
            map.TryGetValue("--manifest", out var manifest);
            map.TryGetValue("--publisher-thumbprint", out var thumbprint);

            // The thumbprint is demanded only for Authenticode trust. Manifest-signed and disabled
            // modes parse without one.
            if (trust == UpdateInstallTrust.AuthenticodePinned
                && !WindowsAuthenticode.IsValidThumbprint(thumbprint))
            { error = "--publisher-thumbprint must be a 40-character SHA-1 certificate thumbprint"; return false; }

            options = new Options
            {
                ProcessId = pid,
                MutexName = mutex ?? "",
                ArtifactPath = Path.GetFullPath(artifact),
                Sha256 = sha,
                SizeBytes = size,
                PublisherThumbprint = thumbprint ?? "",
                TrustMode = trust,
                ManifestPath = string.IsNullOrWhiteSpace(manifest) ? "" : Path.GetFullPath(manifest),
            };
            return true;
        }
    }

    /// <summary>
    /// Waits happen in order, so the worst case before verification is 120 s for the exit plus 30 s
    /// for the mutex, polled every 250 ms.
    /// </summary>
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Exit codes are the helper's result for whoever started it. Every non-zero code means nothing
    /// was started.
    /// </summary>
    private const int Ok = 0;
    private const int BadArguments = 2;
    private const int StillRunning = 3;
    private const int ArtifactRejected = 4;
    private const int LaunchFailed = 5;
    private const int UnexpectedFailure = 6;

    private static string _logPath = "";

    /// <summary>
    /// Any exception escaping Run still ends in one log line and exit code 6, so no failure leaves
    /// without a record. Only the exception type is logged, not its message.
    /// </summary>
    private static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception error)
        {
            Log("REFUSED: unexpected failure (" + error.GetType().Name + "). Nothing was started.");
            return UnexpectedFailure;
        }
    }

    private static int Run(string[] args)
    {
        // Parse errors go to stderr only. The log path is derived from the artifact, and the
        // artifact is not known yet.
        if (!Options.TryParse(args, out var options, out var error)) { Console.Error.WriteLine(error); return BadArguments; }

        // The log sits next to the artifact. A relative path cannot reach here, because
        // ArtifactPath is already absolute.
        _logPath = Path.Combine(Path.GetDirectoryName(options!.ArtifactPath) ?? ".", "update-handoff.log");
        Log($"handoff requested: pid={options.ProcessId} artifact={Path.GetFileName(options.ArtifactPath)}");

        // 1) The application must actually be gone. It prepared its own shutdown first.
        if (!HandoffWait.ForProcessExit(options.ProcessId, ExitTimeout, PollInterval))
        {
            Log("REFUSED: the application is still running after the timeout; nothing was started.");
            return StillRunning;
        }

        // 2) Its hold on the installer lock.
        if (!HandoffWait.ForMutexRelease(options.MutexName, MutexTimeout, PollInterval))
        {
            Log("REFUSED: the installer guard mutex is still held; Setup would refuse anyway.");
            return StillRunning;
        }

        // 3) Re-verify. The application checked the file already; this proves the bytes
        //    did not change while the application wound down.
        var rejection = VerifyArtifact(options);
        // Verification runs after both waits. This is the last point where the bytes are read
        // before they are executed.
        if (rejection is not null)
        {
            Log("REFUSED: " + rejection + ". The artifact is left in place; nothing was started.");
            return ArtifactRejected;
        }

        // 4) Start the installer silently; its progress window and elevation prompt remain.
        try
        {
            // UseShellExecute is true, so the installer's own elevation request can raise its
            // prompt, and Process.Start may return null instead of a process.
            var info = new ProcessStartInfo
            {
                FileName = options.ArtifactPath,
                UseShellExecute = true,
            };
            info.ArgumentList.Add("/SILENT");
            info.ArgumentList.Add("/SP-");

            Log("starting Setup: /SILENT /SP- (progress window and elevation prompt remain)");
            var process = Process.Start(info);
            if (process is null)
            {
                Log("REFUSED: the installer process did not start.");
                return LaunchFailed;
            }
            Log("installer started");
            // Ok means only that the installer was started. The helper neither waits for it nor
            // reads its exit code.
            return Ok;
        }
        catch (Exception failure)
        {
            Log($"REFUSED: the installer could not be started ({failure.GetType().Name}).");
            return LaunchFailed;
        }
    }

    /// <summary>
    /// Manifest-signed trust, established here in the helper and refused unless it
    /// holds: this build's embedded registry verifies the manifest's envelope,
    /// the signed payload names windows + stable, its version is newer than the build
    /// actually installed, and the artifact still looks exactly as the signed manifest
    /// describes. Running only after the application has exited, so the installed
    /// version read here is the one the update would replace.
    /// </summary>
    private static string? VerifyManifestTrust(Options options)
    {
        // Trust comes from keys and an origin embedded in this helper's own assembly, never from
        // arguments, so a caller cannot supply its own key.
        var self = System.Reflection.Assembly.GetExecutingAssembly();
        var registry = ReleaseKeyLoader.FromAssembly(self);
        if (!registry.IsValid || !registry.Registry.HasAnyKey)
            return $"this build carries no usable release key ({registry.Status})";

        var origin = StampedOrigin(self);
        if (string.IsNullOrWhiteSpace(origin))
            return "this build carries no release origin; it cannot judge an artifact url";

        byte[] manifestBytes;
        try
        {
            if (string.IsNullOrWhiteSpace(options.ManifestPath))
                return "no manifest was handed over";
            var manifestInfo = new FileInfo(options.ManifestPath);
            if (!manifestInfo.Exists) return "the manifest is no longer on disk";
            // The 65536-byte cap is checked before reading, so an oversized file is never loaded
            // into memory. The file can still grow between this check and the read.
            if (manifestInfo.Length > ReleaseManifestVerifier.MaxEnvelopeBytes)
                return "the manifest is larger than a manifest can be";
            manifestBytes = File.ReadAllBytes(options.ManifestPath);
        }
        catch (Exception) { return "the manifest could not be read"; }

        // The url policy is built from the stamped origin, so a signed manifest pointing elsewhere
        // fails verification.
        var verified = ReleaseManifestVerifier.Verify(
            manifestBytes, registry.Registry, ArtifactUrlPolicy.ForOrigin(origin));
        if (!verified.IsTrusted || verified.Payload is null)
            return "the manifest did not verify (" + verified.Code + ")";

        var payload = verified.Payload;
        // Platform and channel are compared ordinally and case-sensitively, so "Windows" or
        // "Stable" is refused.
        if (!string.Equals(payload.Platform, "windows", StringComparison.Ordinal))
            return "the manifest is for another platform (" + payload.Platform + ")";
        if (!string.Equals(payload.Channel, "stable", StringComparison.Ordinal))
            return "the manifest is for another channel (" + payload.Channel + ")";

        var installed = InstalledVersion();
        // Same verdict engine as the application's own check: this helper must not
        // start an installer for a version the in-app path would refuse as not newer.
        var judged = UpdateInstallTrustPolicy.EvaluateInstalledComparison(
            options.TrustMode, installed, payload.VersionDisplay);
        if (judged is not null)
        {
            // A non-null verdict with an unreadable installed version is reported as unknown, not
            // as "not newer".
            return installed is not null
                ? $"the manifest is not newer than the installed build " +
                  $"({payload.VersionDisplay} <= {installed}) ({judged})"
                : "the installed version could not be read (" + judged + ")";
        }

        FileInfo artifact;
        try
        {
            artifact = new FileInfo(options.ArtifactPath);
            if (!artifact.Exists) return "the artifact is no longer on disk";
        }
        catch (Exception) { return "the artifact could not be read"; }

        // Size is checked before hashing, which is cheap, and this comparison uses the signed
        // size, not the caller's --size.
        if (artifact.Length != payload.ArtifactSizeBytes)
            return $"the artifact size does not match the signed manifest " +
                   $"({artifact.Length} instead of {payload.ArtifactSizeBytes})";

        string? hash;
        try
        {
            using var stream = File.OpenRead(options.ArtifactPath);
            hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception) { return "the artifact could not be hashed"; }
        // The signed digest decides. The caller's --sha256 only produces a note below and never a
        // refusal in this mode.
        if (!string.Equals(hash, payload.ArtifactSha256, StringComparison.OrdinalIgnoreCase))
            return "the artifact digest does not match the signed manifest";

        // The manifest outranks whatever digest the application tried to pass.
        if (!string.Equals(options.Sha256, payload.ArtifactSha256, StringComparison.OrdinalIgnoreCase))
            Log("NOTE: the caller's --sha256 disagreed with the signed manifest; the manifest won.");

        return null;
    }

    /// <summary>
    /// The installed build's own version, read from the binary that was started.
    /// The helper and CalneRel.exe share a directory, so the very file that will run
    /// is the file whose version decides whether the update is wanted.
    /// </summary>
    private static Version? InstalledVersion()
    {
        try
        {
            // Only a parseable FileVersion counts. A missing file, a missing version resource or
            // an unparseable string all give null, which the verdict treats as unknown.
            var appBinary = Path.Combine(AppContext.BaseDirectory, "CalneRel.exe");
            if (!File.Exists(appBinary)) return null;
            return Version.TryParse(FileVersionInfo.GetVersionInfo(appBinary).FileVersion, out var v) ? v : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns the trimmed value of the first "PlanetReleaseBaseUrl" metadata attribute. When there
    /// is none it returns an empty string, which the caller refuses.
    /// </summary>
    private static string StampedOrigin(System.Reflection.Assembly self)
    {
        foreach (var attr in self.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
        {
            if (attr is System.Reflection.AssemblyMetadataAttribute m
                && string.Equals(m.Key, "PlanetReleaseBaseUrl", StringComparison.Ordinal))
                return (m.Value ?? "").Trim();
        }
        return "";
    }

    /// <summary>
    /// Returns null when the artifact may be started, or a reason text when it may not. Any mode
    /// other than the two handled here is refused.
    /// </summary>
    private static string? VerifyArtifact(Options options)
    {
        if (options.TrustMode is UpdateInstallTrust.ManifestSignedUserConfirmed)
            return VerifyManifestTrust(options);

        if (options.TrustMode is not UpdateInstallTrust.AuthenticodePinned)
            return "this build stamped no install authority";
        FileInfo info;
        try
        {
            info = new FileInfo(options.ArtifactPath);
            if (!info.Exists) return "the artifact is no longer on disk";
        }
        catch (Exception) { return "the artifact could not be read"; }

        // Size first, so a truncated or grown file is refused without reading it all. Here the
        // expected values are the caller's --size and --sha256.
        if (info.Length != options.SizeBytes)
            return $"the artifact size changed ({info.Length} instead of {options.SizeBytes})";

        string? hash;
        try
        {
            using var stream = File.OpenRead(options.ArtifactPath);
            hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception) { return "the artifact could not be hashed"; }

        if (!string.Equals(hash, options.Sha256, StringComparison.OrdinalIgnoreCase))
            return "the artifact digest does not match the signed manifest";

        // Runs after the digest matches, so the signer check covers the exact bytes that will be
        // started.
        var authenticode = WindowsAuthenticode.Verify(options.ArtifactPath, options.PublisherThumbprint);
        if (authenticode is not null)
            return "Authenticode refused (" + authenticode + ")";

        return null;
    }

    private static void Log(string message)
    {
        // Each line is an ISO 8601 UTC timestamp followed by two spaces and the message, for
        // example "2000-01-01T00:00:00.0000000Z  installer started".
        var line = $"{DateTime.UtcNow:O}  {message}{Environment.NewLine}";
        if (TryAppend(_logPath, line)) return;
        // The artifact's directory may be unwritable in principle; the record
        // still has to land somewhere so the application can diagnose it afterwards.
        TryAppend(FallbackLogPath(), line);
    }

    /// <summary>
    /// Never throws. False covers an empty path, which is the case before parsing succeeds, and any
    /// write failure.
    /// </summary>
    private static bool TryAppend(string path, string line)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            File.AppendAllText(path, line);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static string FallbackLogPath()
    {
        // If even the temp path fails, the empty result makes TryAppend return false, and that log
        // line is lost without raising an error.
        try { return Path.Combine(Path.GetTempPath(), "mimenia-update-handoff.log"); }
        catch (Exception) { return ""; }
    }
}
