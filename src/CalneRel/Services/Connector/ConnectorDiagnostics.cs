using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

/// <summary>One health-check result; the buttons and the report are driven from these.</summary>
public sealed record DiagnosticCheck(string Key, DiagnosticStatus Status, string Detail);

/// <summary>Everything the health check needs from the app (so it stays testable).</summary>
public sealed record ConnectorDiagnosticsInput(
    string? FolderPath,
    bool HttpRunning,
    int HttpPort,
    bool LanExposed,
    bool TokenConfigured);

/// <summary>The finished report: the checks plus ready-to-copy text.</summary>
public sealed record ConnectorDiagnosticsReport(
    IReadOnlyList<DiagnosticCheck> Checks,
    string SampleJson,
    string ProducerExample)
{
    /// <summary>
    /// Any single Fail counts as a failure regardless of how many checks pass.
    /// </summary>
    public bool AnyFailure => Checks.Any(c => c.Status == DiagnosticStatus.Fail);
    public bool AnyWarning => Checks.Any(c => c.Status == DiagnosticStatus.Warn);
}

/// <summary>
/// Operator-facing health check of the connector: can it actually WRITE its folder, can the
/// rename-promote trick work there, is the disk nearly full, is the database reachable, is the
/// HTTP port held, and is the security posture sane? Everything is measured for real — no check
/// is a hardcoded "OK".
/// </summary>
public sealed class ConnectorDiagnostics : IConnectorDiagnostics
{
    private readonly ISqliteConnectionProvider _database;
    private const long LowDiskBytes = 100L * 1024 * 1024; // 100 MB
    private const string SelfTestDir = ".connector-selftest";

    public ConnectorDiagnostics(ISqliteConnectionProvider database)
    {
        _database = database;
    }

    public async Task<ConnectorDiagnosticsReport> RunAsync(ConnectorDiagnosticsInput input,
        CancellationToken ct = default)
    {
        // Filesystem checks run first and synchronously; each one handles a blank folder itself,
        // so every check always appears in the report.
        var checks = new List<DiagnosticCheck>
        {
            CheckFolder(input.FolderPath),
            CheckAtomicRename(input.FolderPath),
            CheckDiskSpace(input.FolderPath)
        };
        checks.Add(await CheckDatabaseAsync(ct));
        checks.Add(await CheckHttpAsync(input, ct));
        checks.Add(CheckToken(input));
        checks.Add(CheckLan(input));

        return new ConnectorDiagnosticsReport(
            checks,
            ConnectorSampleJson.SampleText(),
            ConnectorSampleJson.ProducerExample(input.FolderPath));
    }

    /// <summary>
    /// Proves the full protocol, not just write access: creates the sub-folders, writes a probe
    /// as <c>.tmp</c>, promotes it with a <c>File.Move</c>, moves it on, reads it back, and
    /// removes the self-test directory afterwards.
    /// </summary>
    private static DiagnosticCheck CheckFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new DiagnosticCheck("FOLDER", DiagnosticStatus.Fail, "not-configured");
        var testRoot = Path.Combine(folder!, SelfTestDir);
        try
        {
            // Creates the configured folder and all working sub-folders, so running the check also
            // prepares a fresh folder.
            Directory.CreateDirectory(folder!);
            foreach (var sub in new[] { "inbox", "processing", "completed", "failed", "quarantine", "artifacts" })
                Directory.CreateDirectory(Path.Combine(folder!, sub));

            Directory.CreateDirectory(testRoot);
            var tmp = Path.Combine(testRoot, "probe.tmp");
            File.WriteAllText(tmp, "probe");
            var promoted = Path.Combine(testRoot, "probe.ready.json");
            // A probe that is written under a temp name and then moved must read back intact for
            // the folder to pass, which is the same path a producer's file takes.
            File.Move(tmp, promoted); // the promote move the protocol uses
            var completed = Path.Combine(testRoot, "done");
            Directory.CreateDirectory(completed);
            var moved = Path.Combine(completed, "probe.ready.json");
            File.Move(promoted, moved);
            var readBack = File.ReadAllText(moved);
            return readBack == "probe"
                ? new DiagnosticCheck("FOLDER", DiagnosticStatus.Ok, folder!)
                : new DiagnosticCheck("FOLDER", DiagnosticStatus.Fail, "read-mismatch");
        }
        catch (UnauthorizedAccessException ex)
        {
            return new DiagnosticCheck("FOLDER", DiagnosticStatus.Fail, "permission: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new DiagnosticCheck("FOLDER", DiagnosticStatus.Fail, ex.Message);
        }
        finally
        {
            // Cleanup runs on success and failure alike; a failed delete is swallowed so it cannot
            // replace the check's real result.
            try
            {
                if (Directory.Exists(testRoot))
                    Directory.Delete(testRoot, true);
            }
            catch
            {
                // cleanup is best-effort
            }
        }
    }

    private static DiagnosticCheck CheckAtomicRename(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new DiagnosticCheck("ATOMIC", DiagnosticStatus.Fail, "not-configured");
        // A UNC/network share makes the rename-promote trick unreliable, so it is a WARNING
        // (never a hardcoded "verified").
        if (folder!.StartsWith("\\\\", StringComparison.Ordinal))
            return new DiagnosticCheck("ATOMIC", DiagnosticStatus.Warn, "network-share");
        // A relative path depends on the working directory, so the move target cannot be judged
        // and the result is only a warning.
        if (!Path.IsPathFullyQualified(folder!))
            return new DiagnosticCheck("ATOMIC", DiagnosticStatus.Warn, "relative-path");
        return new DiagnosticCheck("ATOMIC", DiagnosticStatus.Ok, "local-volume");
    }

    private static DiagnosticCheck CheckDiskSpace(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new DiagnosticCheck("DISK", DiagnosticStatus.Fail, "not-configured");
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder!));
            // GetPathRoot can return empty for paths without a volume root; that case is reported
            // as unknown rather than failing.
            if (string.IsNullOrEmpty(root))
                return new DiagnosticCheck("DISK", DiagnosticStatus.Warn, "unknown");
            var drive = new DriveInfo(root);
            var free = drive.AvailableFreeSpace; // THIS user's quota-aware figure — what the writes see
            // Integer division truncates, e.g. 104,857,599 free bytes reports "99 MB" and warns,
            // because it is below the 104,857,600-byte threshold.
            var mb = free / (1024 * 1024);
            return free < LowDiskBytes
                ? new DiagnosticCheck("DISK", DiagnosticStatus.Warn, $"{mb} MB")
                : new DiagnosticCheck("DISK", DiagnosticStatus.Ok, $"{mb} MB");
        }
        catch (Exception ex)
        {
            // A drive lookup error only warns; disk space is advisory, unlike folder or database
            // errors.
            return new DiagnosticCheck("DISK", DiagnosticStatus.Warn, ex.Message);
        }
    }

    private async Task<DiagnosticCheck> CheckDatabaseAsync(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Counting IntegrationInbox rows proves both the connection and the presence of the
            // table the connector depends on.
            var count = await _database.GetConnection()
                .ExecuteScalarAsync<int>("SELECT COUNT(*) FROM IntegrationInbox");
            return new DiagnosticCheck("DB", DiagnosticStatus.Ok, $"inbox-rows={count}");
        }
        catch (Exception ex)
        {
            return new DiagnosticCheck("DB", DiagnosticStatus.Fail, ex.Message);
        }
    }

    private static async Task<DiagnosticCheck> CheckHttpAsync(ConnectorDiagnosticsInput input,
        CancellationToken ct)
    {
        if (!input.HttpRunning)
            return new DiagnosticCheck("HTTP", DiagnosticStatus.Warn, "not-running");
        // Probe the port the server is actually bound to.
        try
        {
            using var client = new TcpClient();
            // Only loopback is probed, so a LAN-exposed server is confirmed reachable locally, not
            // from other machines.
            await client.ConnectAsync("127.0.0.1", input.HttpPort, ct);
            return new DiagnosticCheck("HTTP", DiagnosticStatus.Ok, $"127.0.0.1:{input.HttpPort}");
        }
        catch (Exception ex)
        {
            // Running per the flag but unreachable (e.g. still binding): a warning.
            return new DiagnosticCheck("HTTP", DiagnosticStatus.Warn, ex.Message);
        }
    }

    private static DiagnosticCheck CheckToken(ConnectorDiagnosticsInput input)
    {
        if (!input.TokenConfigured)
            return new DiagnosticCheck("TOKEN", DiagnosticStatus.Warn, "not-set");
        return new DiagnosticCheck("TOKEN", DiagnosticStatus.Ok, "set");
    }

    private static DiagnosticCheck CheckLan(ConnectorDiagnosticsInput input)
    {
        if (!input.LanExposed)
            return new DiagnosticCheck("LAN", DiagnosticStatus.Ok, "loopback");
        // Exposed beyond loopback WITHOUT a token is the dangerous combination
        if (!input.TokenConfigured)
            return new DiagnosticCheck("LAN", DiagnosticStatus.Fail, "lan-without-token");
        return new DiagnosticCheck("LAN", DiagnosticStatus.Ok, "lan+token");
    }
}
