using SQLite;

namespace CalneRel.Services.Connector;

/// <summary>Default SQLite connection (same source as <see cref="Data.AppDbContext"/>).</summary>
public interface ISqliteConnectionProvider
{
    /// <summary>
    /// Synchronous getter. It can be called outside async code and returns the async connection.
    /// </summary>
    SQLiteAsyncConnection GetConnection();
}
