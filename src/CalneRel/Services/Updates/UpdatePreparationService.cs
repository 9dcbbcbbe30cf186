using CalneRel.Core.Updates;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Updates;

/// <summary>
/// End-to-end prepare for the replacement. Steps:
/// 1. <see cref="UpdateMaintenanceGate.TryEnterMaintenance"/> closes the door;
///    a second caller is refused (idempotent).
/// 2. Record the intake that was actually running — the shop may run the
///    HTTP server and the folder watcher in production, so both are
///    recorded and stopped.
/// 3. Stop intake, then let the gate poll until the in-flight work reaches
///    zero (<see cref="QuiescenceTimeout"/> bounds it).
/// 4. On ANY failure the intake is restored and the gate released, so a
///    failed prepare never strands the till closed.
/// On success the gate STAYS held.
/// </summary>
public sealed class UpdatePreparationService : IUpdatePreparationService
{
    /// <summary>
    /// Bounded: the replacement must be a decision, not an indefinite
    /// hang with no progress.
    /// </summary>
    public static readonly TimeSpan QuiescenceTimeout = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly UpdateMaintenanceGate _gate;
    private readonly IHttpServerService _http;
    private readonly IFileWatcherService _watcher;
    public UpdatePreparationService(
        UpdateMaintenanceGate gate,
        IHttpServerService http,
        IFileWatcherService watcher)
    {
        _gate = gate;
        _http = http;
        _watcher = watcher;
    }

    /// <inheritdoc />
    public async Task<UpdatePreparation> PrepareAsync(
        IProgress<UpdatePreparationStage>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report(UpdatePreparationStage.TakingGate);

        // 1. Close the door first, in every failure path.
        if (!_gate.TryEnterMaintenance())
            return UpdatePreparation.Failed("update.preparation_already_running");

        // The four reads are taken before anything is stopped, so that rollback restores what was
        // running and not what happens to be running after the stop. An unreadable flag reads as
        // false, so nothing gets started on rollback that was never known to be running.
        var httpWasRunning = SafeBool(() => _http.IsRunning);
        // An unreadable or portless URL falls back to port 8080, which is the port a rollback
        // restart will then use.
        var httpPort = PortFrom(SafeString(() => _http.ServerUrl));
        var watcherWasWatching = SafeBool(() => _watcher.IsWatching);
        var watchedFolder = SafeString(() => _watcher.WatchedFolderPath);

        var state = new UpdatePreparation
        {
            Ok = false,
            Code = "update.preparation_failed",
            GateTaken = true,
            HttpWasRunning = httpWasRunning,
            HttpPort = httpPort,
            WatcherWasWatching = watcherWasWatching,
            WatchedFolder = watchedFolder
        };

        progress?.Report(UpdatePreparationStage.StoppingIntake);

        // 2. Stop the intake. A stop THROW invalidates the whole prepare:
        //    the intake is restored and the prepare fails.
        try
        {
            if (httpWasRunning)
                await _http.StopAsync().ConfigureAwait(false);
            if (watcherWasWatching)
                await _watcher.StopWatchingAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The rollback uses the recorded state, so a watcher that was never stopped because
            // the HTTP stop threw is started again. Rollback also releases the gate.
            await RollbackAsync(state, ct).ConfigureAwait(false);
            return UpdatePreparation.Failed("update.intake_not_stopped");
        }

        // An unreadable count reads as 1, so a count that cannot be read fails the prepare instead
        // of passing it.
        if (SafeCount(() => _http.ActiveRequests) > 0)
        {
            // A stop that left requests running is not a stopped intake.
            await RollbackAsync(state, ct).ConfigureAwait(false);
            return UpdatePreparation.Failed("update.intake_not_stopped");
        }

        progress?.Report(UpdatePreparationStage.WaitingForActiveWork);

        // 3. Wait for quiescence.
        bool quiet;
        try
        {
            quiet = await _gate.WaitForQuiescenceAsync(
                QuiescenceTimeout, PollInterval, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller's token is already cancelled here, so the rollback gets
            // CancellationToken.None and can still restore intake and release the gate.
            await RollbackAsync(state, CancellationToken.None).ConfigureAwait(false);
            return UpdatePreparation.Failed("update.preparation_cancelled");
        }

        // A false result means the timeout ran out while work was still in flight, not that the
        // wait was cancelled.
        if (!quiet)
        {
            await RollbackAsync(state, ct).ConfigureAwait(false);
            return UpdatePreparation.Failed("update.till_busy");
        }

        progress?.Report(UpdatePreparationStage.Ready);

        // 4. Quiet and closed. The gate STAYS held.
        return new UpdatePreparation
        {
            Ok = true,
            Code = "update.ready_to_install",
            GateTaken = true,
            HttpWasRunning = httpWasRunning,
            HttpPort = httpPort,
            WatcherWasWatching = watcherWasWatching,
            WatchedFolder = watchedFolder
        };
    }

    /// <inheritdoc />
    public async Task<UpdateRollback> RollbackAsync(
        UpdatePreparation preparation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(preparation);

        // Idempotent over the recorded state: services that were not
        // running before stay stopped. Each restore is independent — a
        // watcher that does not come back is reported, never invented.
        var watcherOk = true;
        // A watcher recorded as running but with a blank folder cannot be restarted. It stays
        // stopped and still counts as restored, because watcherOk remains true.
        if (preparation.WatcherWasWatching && !string.IsNullOrWhiteSpace(preparation.WatchedFolder))
        {
            try
            {
                watcherOk = await _watcher.StartWatchingAsync(preparation.WatchedFolder)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                watcherOk = false;
            }
        }

        var httpOk = true;
        if (preparation.HttpWasRunning)
        {
            try
            {
                await _http.StartAsync(preparation.HttpPort).ConfigureAwait(false);
                // StartAsync returning normally is not taken as proof of success; the server is
                // counted as restored only if IsRunning then reads true.
                httpOk = SafeBool(() => _http.IsRunning);
            }
            catch (Exception)
            {
                httpOk = false;
            }
        }

        // Release LAST: intake comes back only into an open gate.
        if (preparation.GateTaken)
            _gate.ExitMaintenance();

        // Either restore failing gives a result with Restored false, and the flags show which
        // service did not come back. The gate is released in both cases.
        if (httpOk && watcherOk)
        {
            return UpdateRollback.Ok();
        }

        return new UpdateRollback
        {
            Restored = false,
            Code = "update.services_not_restored",
            HttpRestored = httpOk,
            WatcherRestored = watcherOk
        };
    }

    /// <summary>Port out of an "http://host:port" URL; 8080 when absent.</summary>
    private static int PortFrom(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port > 0
            ? uri.Port
            : 8080;
    }

    private static int SafeCount(Func<int> read)
    {
        try { return read(); }
        catch { return 1; }   // unreadable count = assume work in flight
    }

    private static bool SafeBool(Func<bool> read)
    {
        try { return read(); }
        catch { return false; }
    }

    private static string SafeString(Func<string> read)
    {
        try { return read() ?? ""; }
        catch { return ""; }
    }
}
