/*
 * Covers opening and seeding the encrypted profile database. A first open stores a valid master
 * key, writes a file without the plain SQLite header and creates every table in
 * SchemaModelRegistry plus three others. Opening with a different key fails, leaves the service
 * uninitialized and writes a startup incident that offers a restore. Reference codes deleted from
 * an existing database are written back at the next start, and settings and the company record are
 * written and read back.
 */
using System.Reflection;
using System.Text.Json;
using CalneRel.Models.Database;
using CalneRel.Services;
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
    /// <summary>
    /// The entry in the secret store that holds the database master key; the tests read it and
    /// plant a different one under the same name.
    /// </summary>
    private const string KeyName = "telrador.db.master_key.v1";
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>
    /// The database file inside the temporary profile folder.
    /// </summary>
    private string DatabasePath => Path.Combine(_profile.Root, "sefmanager.db");

    [Fact]
    public async Task FirstOpen_CreatesEncryptedDatabaseWithEveryRegisteredTable()
    {
        var keys = _profile.Keys;
        var db = _profile.Database();

        await db.InitializeDatabaseAsync();

        // After the first initialization the key store holds a key that BackgroundDatabaseOpener
        // accepts.
        Assert.True(BackgroundDatabaseOpener.IsValidKey(keys.Values[KeyName]));
        // An unencrypted SQLite file begins with the ASCII text "SQLite format 3", so an encrypted
        // file must not.
        var header = File.ReadAllBytes(DatabasePath)[..15];
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));

        var tables = (await db.GetDatabaseConnection().QueryScalarsAsync<string>(
            "SELECT name FROM sqlite_master WHERE type = 'table'")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // SchemaModelRegistry is reached by reflection, by its full name and its public static
        // Models field.
        var registry = (Type[])typeof(DatabaseService).Assembly
            .GetType("CalneRel.Services.SchemaModelRegistry")!
            .GetField("Models", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
        // Each model's table is its TableAttribute name when one is set, otherwise the type name.
        // The three extra names are tables the schema also creates, including the two search
        // tables.
        var expected = registry
            .Select(t => t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name)
            .Concat(new[] { "IdentitySetupClaims", "TransactionSearch", "ProductSearch" });
        // The comparison ignores case because the hash set was built with OrdinalIgnoreCase.
        Assert.All(expected, name => Assert.Contains(name, tables));
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task SecondOpen_WithAnotherKey_IsRecordedAsAnUnreadableDatabase()
    {
        var first = _profile.Database();
        await first.InitializeDatabaseAsync();
        await first.GetDatabaseConnection().CloseAsync();

        // A second store holds another 64-character key, so it differs from the one the database
        // was encrypted with.
        var otherKeys = new TestProfile.MemorySecretStore();
        otherKeys.Values[KeyName] = new string('B', 64);
        var second = _profile.Database(otherKeys);

        // ThrowsAnyAsync accepts any exception type, so the test does not depend on which error
        // the failed open raises.
        await Assert.ThrowsAnyAsync<Exception>(second.InitializeDatabaseAsync);
        Assert.False(await second.IsDatabaseInitializedAsync());

        // The incident is written to the profile root as JSON naming the failed stage and reason
        // and whether a restore is offered.
        using var incident = JsonDocument.Parse(File.ReadAllText(Path.Combine(_profile.Root, "startup-db-incident.json")));
        Assert.Equal("database-open", incident.RootElement.GetProperty("Stage").GetString());
        Assert.Equal("startup.database_unreadable", incident.RootElement.GetProperty("ReasonCode").GetString());
        Assert.True(incident.RootElement.GetProperty("OffersRestore").GetBoolean());
    }

    [Fact]
    public async Task ReferenceCodes_AreWrittenAtCreation_AndWhereMissingAtTheNextStart()
    {
        var first = _profile.Database();
        await first.InitializeDatabaseAsync();
        // The codes are compared in order, so the query's ordering is part of the check: the
        // lowercase codes come after all the uppercase ones.
        string[] units = ["CP", "EA", "GRM", "KGN", "LM", "LTR", "MTS", "MTV", "PK", "SET", "XBX", "cope", "pcs"];
        Assert.Equal(units, (await first.GetMeasuringUnitsAsync()).Select(u => u.Code));
        // A till created before the codes were written: its units are missing, its category is there.
        await first.GetDatabaseConnection().ExecuteAsync("DELETE FROM MeasuringUnits");
        await first.GetDatabaseConnection().CloseAsync();

        // A fresh service on the same profile and key store opens the existing file.
        var next = _profile.Database();
        await next.InitializeDatabaseAsync();

        Assert.Equal(units, (await next.GetMeasuringUnitsAsync()).Select(u => u.Code));
        // The category was never deleted, and it is still the single "TT" row, so the start adds
        // no duplicate.
        Assert.Equal(["TT"], (await next.GetGoodsServiceCategoriesAsync()).Select(c => c.Code));
    }

    [Fact]
    public async Task SettingsAndCompany_RoundTrip()
    {
        var db = _profile.Database();

        // The first call inserts the setting with a description and the second changes only its
        // value; both report success.
        Assert.True(await db.SetSettingAsync("printer.paper_width", "58", "Paper width in mm"));
        Assert.True(await db.SetSettingAsync("printer.paper_width", "80"));
        Assert.Equal("80", await db.GetSettingAsync("printer.paper_width"));
        // An absent key yields the default passed in.
        Assert.Equal("fallback", await db.GetSettingAsync("absent.key", "fallback"));
        Assert.Equal("80", (await db.GetAllSettingsAsync())["printer.paper_width"]);

        // A fresh profile has no company record.
        Assert.Null(await db.GetCompanyAsync());
        var created = await db.CreateCompanyAsync(new Company { Name = "Dyqani", TaxId = "K12345678A", BusinessId = 810000001 });
        created.City = "Tiranë";
        Assert.True(await db.UpdateCompanyAsync(created));
        var stored = await db.GetCompanyAsync();
        Assert.NotNull(stored);
        // The tuple checks the four fields at once; BusinessId is a nullable long, hence Value and
        // the 810000001L.
        Assert.Equal(("Dyqani", "K12345678A", "Tiranë", 810000001L),
            (stored!.Name, stored.TaxId, stored.City, stored.BusinessId!.Value));
        await db.GetDatabaseConnection().CloseAsync();
    }

}
