using CalneRel.Core.Audit;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Stress;

namespace CalneRel.Tests.Audit;

/// <summary>
/// A DatabaseService with its audit chain on a throw-away profile, set up as in
/// Data/DatabaseServiceTests (the stress override directory points the profile at a temp folder).
/// The chain is built as MauiProgram builds it; its secret store is an in-memory one that, like
/// SecureKeyStore, serves as both ISecureKeyStore and IStrictSecretStore. Test classes using it
/// belong in the "ProfileEnvironment" collection.
/// </summary>
internal sealed class AuditChainProfile : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "TELRADOR-Stress-audit-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousOverride = Environment.GetEnvironmentVariable(StressProfile.DataDirEnvVar);
    private DatabaseService? _db;

    public AuditChainProfile()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _root);
    }

    public MemorySecretStore Keys { get; } = new();

    public void Dispose()
    {
        try { _db?.GetDatabaseConnection().CloseAsync().GetAwaiter().GetResult(); } catch { }
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _previousOverride);
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>MauiProgram's IDatabaseService and AuditChainService registrations, by hand.</summary>
    public (DatabaseService Db, AuditChainService Chain) Build()
    {
        var db = _db = new DatabaseService(Keys, new DataProfilePaths());
        var chain = new AuditChainService(
            () => db.OpenAuditChainConnection(),
            new SecureStoreAuditChainAnchorStore(Keys, AuditChainKind.AuditLog),
            new FileAuditArchiveSink(Path.Combine(ProfilePaths.DataDirectory, "archives", "audit"), Keys));
        db.UseAuditChain(() => chain, () => chain.StartAsync());
        return (db, chain);
    }

    internal sealed class MemorySecretStore : ISecureKeyStore, IStrictSecretStore
    {
        private readonly Dictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { _values.Remove(key); return Task.CompletedTask; }
        public Task<SecureReadResult> ReadAsync(string key) =>
            Task.FromResult(_values.TryGetValue(key, out var v) ? SecureReadResult.Found(v) : SecureReadResult.Missing());
        public Task WriteAsync(string key, string value) => SetAsync(key, value);
        public Task DeleteAsync(string key) => RemoveAsync(key);
    }
}
