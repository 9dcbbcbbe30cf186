namespace CalneRel.Services;

public interface IPreDatabaseDiagnosticsService
{
    /// <summary>
    /// Builds diagnostics before the database is open and returns the package's bytes and its
    /// suggested file name.
    /// </summary>
    Task<(byte[] Content, string SuggestedFileName)> BuildAsync(CancellationToken cancellationToken = default);
}
