namespace CalneRel.Services.Updates;

/// <summary>
/// FetchAsync returns unverified content as a failure, never as a manifest.
/// </summary>
public interface IReleaseManifestClient
{
    /// <summary>Whether a manifest publication location has been configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Fetches and cryptographically verifies the channel manifest for <paramref name="platform"/>.</summary>
    Task<ManifestFetch> FetchAsync(string platform, CancellationToken ct = default);
}
