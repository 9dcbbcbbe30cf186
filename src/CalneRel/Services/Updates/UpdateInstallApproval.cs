namespace CalneRel.Services.Updates;

/// <summary>
/// Application-owned approval to install the one exact artifact being offered.
/// </summary>
public sealed record UpdateInstallApproval
{
    /// <summary>
    /// Each flag is false unless set, so a default approval refuses every gate that checks it.
    /// </summary>
    public bool ManifestSignatureVerified { get; init; }
    public bool IsNewerThanInstalled { get; init; }
    public bool UserConfirmed { get; init; }

    /// <summary>
    /// Exact verified signed manifest envelope as retrieved from the origin.
    /// </summary>
    /// <remarks>
    /// The signed-manifest install mode depends on this envelope; it is written
    /// beside the artifact at handoff. A caller with no signed envelope is
    /// therefore refused in that mode before the helper starts.
    /// </remarks>
    public byte[]? SignedEnvelopeUtf8 { get; init; }
}
