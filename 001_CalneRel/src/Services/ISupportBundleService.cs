namespace CalneRel.Services;

public interface ISupportBundleService
{
    /// <summary>
    /// Same unnamed byte-array and string tuple as IPreDatabaseDiagnosticsService.
    /// </summary>
    Task<(byte[], string)> BuildAsync(CancellationToken ct = default);
}
