namespace CalneRel.Services.Support;

/// <summary>
/// When IsConfigured is false, there is nowhere to upload to.
/// </summary>
public interface ISupportBundleUploader
{
    /// <summary>Whether a support intake URL has been configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Builds and sends a support bundle, bounded by its own real deadline.</summary>
    Task<SupportUploadOutcome> UploadAsync(CancellationToken ct = default);
}
