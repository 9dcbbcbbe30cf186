using System.Reflection;
using System.Text.Json;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Stress;
using SQLite;

namespace CalneRel.Tests.Data;

/// <summary>
/// Runs DatabaseService on a throw-away profile: the stress override directory (the code's own
/// disposable-profile path) points ProfilePaths, and so the incident record, at a temp folder,
/// and the key store is an in-memory one.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class DatabaseServiceTests : IDisposable
{
    private const string KeyName = "telrador.db.master_key.v1";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "TELRADOR-Stress-data-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousOverride = Environment.GetEnvironmentVariable(StressProfile.DataDirEnvVar);

    public DatabaseServiceTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StressProfile.DataDirEnvVar, _previousOverride);
        try { Directory.Delete(_root, true); } catch { }
    }

    private string DatabasePath => Path.Combine(_root, "sefmanager.db");

    [Fact]
    public async Task FirstOpen_CreatesEncryptedDatabaseWithEveryRegisteredTable()
    {
        var keys = new MemoryKeyStore();
        var db = new DatabaseService(keys, new DataProfilePaths());

        await db.InitializeDatabaseAsync();

        Assert.True(BackgroundDatabaseOpener.IsValidKey(keys.Values[KeyName]));
        var header = File.ReadAllBytes(DatabasePath)[..15];
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));

        var tables = (await db.GetDatabaseConnection().QueryScalarsAsync<string>(
            "SELECT name FROM sqlite_master WHERE type = 'table'")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var registry = (Type[])typeof(DatabaseService).Assembly
            .GetType("CalneRel.Services.SchemaModelRegistry")!
            .GetField("Models", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
        var expected = registry
            .Select(t => t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name)
            .Concat(new[] { "IdentitySetupClaims", "TransactionSearch", "ProductSearch" });
        Assert.All(expected, name => Assert.Contains(name, tables));
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task SecondOpen_WithAnotherKey_IsRecordedAsAnUnreadableDatabase()
    {
        var first = new DatabaseService(new MemoryKeyStore(), new DataProfilePaths());
        await first.InitializeDatabaseAsync();
        await first.GetDatabaseConnection().CloseAsync();

        var otherKeys = new MemoryKeyStore();
        otherKeys.Values[KeyName] = new string('B', 64);
        var second = new DatabaseService(otherKeys, new DataProfilePaths());

        await Assert.ThrowsAnyAsync<Exception>(second.InitializeDatabaseAsync);
        Assert.False(await second.IsDatabaseInitializedAsync());

        using var incident = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "startup-db-incident.json")));
        Assert.Equal("database-open", incident.RootElement.GetProperty("Stage").GetString());
        Assert.Equal("startup.database_unreadable", incident.RootElement.GetProperty("ReasonCode").GetString());
        Assert.True(incident.RootElement.GetProperty("OffersRestore").GetBoolean());
    }

    [Fact]
    public async Task SettingsAndCompany_RoundTrip()
    {
        var db = new DatabaseService(new MemoryKeyStore(), new DataProfilePaths());

        Assert.True(await db.SetSettingAsync("printer.paper_width", "58", "Paper width in mm"));
        Assert.True(await db.SetSettingAsync("printer.paper_width", "80"));
        Assert.Equal("80", await db.GetSettingAsync("printer.paper_width"));
        Assert.Equal("fallback", await db.GetSettingAsync("absent.key", "fallback"));
        Assert.Equal("80", (await db.GetAllSettingsAsync())["printer.paper_width"]);

        Assert.Null(await db.GetCompanyAsync());
        var created = await db.CreateCompanyAsync(new Company { Name = "Dyqani", TaxId = "K12345678A", BusinessId = 810000001 });
        created.City = "Tiranë";
        Assert.True(await db.UpdateCompanyAsync(created));
        var stored = await db.GetCompanyAsync();
        Assert.NotNull(stored);
        Assert.Equal(("Dyqani", "K12345678A", "Tiranë", 810000001L),
            (stored!.Name, stored.TaxId, stored.City, stored.BusinessId!.Value));
        await db.GetDatabaseConnection().CloseAsync();
    }

    internal sealed class MemoryKeyStore : ISecureKeyStore
    {
        public Dictionary<string, string> Values { get; } = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(Values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { Values.Remove(key); return Task.CompletedTask; }
    }
}
