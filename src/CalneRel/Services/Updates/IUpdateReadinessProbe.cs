using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Second read of the lock, taken immediately before the channel manifest is trusted and again after it is
/// proven — the same TOCTOU guard the Settings screen uses before opening the manifest. Android's
/// VersionCode and the Windows major floor are accepted only when ordinary artifact validation passes.
/// </summary>
public interface IUpdateReadinessProbe
{
    /// <summary>
    /// Call it both before the manifest is trusted and after it is proven; a change between the two
    /// reads means the update must not proceed.
    /// </summary>
    Task<UpdateReadiness> EvaluateAsync(
        ReleaseManifestPayload payload, CancellationToken ct = default);
}
