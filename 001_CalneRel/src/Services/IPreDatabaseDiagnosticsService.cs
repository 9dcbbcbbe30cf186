namespace CalneRel.Services;

public interface IPreDatabaseDiagnosticsService
{
    /// <summary>
    /// Builds diagnostics before the database is open and returns an unnamed tuple of bytes and a
    /// string.
    /// </summary>
    Task<(byte[], string)> BuildAsync(CancellationToken cancellationToken = default);
}
