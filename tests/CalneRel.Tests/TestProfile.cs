using CalneRel.Core.Audit;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Stress;

namespace CalneRel.Tests;

/// <summary>
/// A throw-away profile: the stress override directory (the code's own disposable-profile path)
/// points ProfilePaths, and so the database and the incident record, at a temp folder. The secret
/// store is an in-memory one that, like SecureKeyStore, serves as both ISecureKeyStore and
/// IStrictSecretStore. Test classes using it belong in the "ProfileEnvironment" collection.
/// </summary>
internal sealed class TestProfile : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "TELRADOR-Stress-test-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousOverride = Environment.GetEnvironmentVariable(StressProfile.DataDirEnvVar);
    private DatabaseService? _db;

    public TestProfile()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _root);
    }

    public MemorySecretStore Keys { get; } = new();

    public string Root => _root;

    /// <summary>MauiProgram's IDatabaseService, without its audit chain.</summary>
    public DatabaseService Database(ISecureKeyStore? keys = null) => _db = new DatabaseService(keys ?? Keys, new DataProfilePaths());

    public void Dispose()
    {
        try { _db?.GetDatabaseConnection().CloseAsync().GetAwaiter().GetResult(); } catch { }
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _previousOverride);
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>MauiProgram's IDatabaseService and AuditChainService registrations, by hand.</summary>
    public (DatabaseService Db, AuditChainService Chain) Build()
    {
        var db = Database();
        var chain = new AuditChainService(
            () => db.OpenAuditChainConnection(),
            new SecureStoreAuditChainAnchorStore(Keys, AuditChainKind.AuditLog),
            new FileAuditArchiveSink(Path.Combine(ProfilePaths.DataDirectory, "archives", "audit"), Keys));
        db.UseAuditChain(() => chain, () => chain.StartAsync());
        return (db, chain);
    }

    internal sealed class MemorySecretStore : ISecureKeyStore, IStrictSecretStore
    {
        public Dictionary<string, string> Values { get; } = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(Values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { Values.Remove(key); return Task.CompletedTask; }
        public Task<SecureReadResult> ReadAsync(string key) =>
            Task.FromResult(Values.TryGetValue(key, out var v) ? SecureReadResult.Found(v) : SecureReadResult.Missing());
        public Task WriteAsync(string key, string value) => SetAsync(key, value);
        public Task DeleteAsync(string key) => RemoveAsync(key);
    }
}
