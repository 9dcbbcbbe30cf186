/*
 * Contracts around ATK: a connectivity test and an HttpClient factory that captures SPKI hashes
 * and holds pins given as hex strings. They also cover an inspector gate with unlock, begin, end
 * and touch plus a SessionEnded event, and recovery and purge for inspector sessions.
 */
using CalneRel.Core.Audit;

namespace CalneRel.Services;

public interface IAtkConnectivityDiagnostics
{
    Task<AtkConnectivityResult> TestAsync(CancellationToken ct = default);
}

public interface IAtkHttpClientFactory
{
    HttpClient Create();
    Task<string?> CaptureCurrentSpkiHashAsync(string? probeUrl = null);
    Task<HashSet<string>> GetCurrentPinsAsync();
    Task SetPinsAsync(IEnumerable<string> pinsHex);
}

public interface IAtkInspectorGate
{
    bool IsConfigured { get; }
    bool IsOfficialAccessInProgress { get; }
    bool HasOfficialPrincipal { get; }
    bool IsExpiring { get; }
    AtkInspectorSession? Session { get; }

    Task<AtkInspectorUnlockOutcome> UnlockAsync(string attempt);
    Task<bool> BeginSessionAsync(AtkInspectorPurpose purpose);
    Task EndAsync(string reason);
    void Touch();

    event EventHandler<string>? SessionEnded;
}

public interface IAtkInspectorSessionRecovery
{
    Task RecoverAsync();
    Task PurgeExpiredSessionsAsync();
}
