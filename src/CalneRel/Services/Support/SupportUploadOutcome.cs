namespace CalneRel.Services.Support;

/// <summary>Result of <see cref="ISupportBundleUploader.UploadAsync"/>.</summary>
public sealed class SupportUploadOutcome
{
    public bool Ok { get; init; }

    /// <summary>Failure code shown to the operator when <see cref="Ok"/> is false.</summary>
    public string? Code { get; init; }

    /// <summary>Server correlation id, logged with a successful send.</summary>
    public string? CorrelationId { get; init; }
}
