namespace CalneRel.Services.Updates;

/// <summary>
/// The OUTCOME of a bounded rollback. Rollback is idempotent over the
/// recorded <see cref="UpdatePreparation"/> state — calling it on a till
/// that was never replaced, or calling it twice, leaves the services in
/// their recorded pre-update state (never doubly started/stopped).
/// Immutable so a caller can record it without defensive copying.
/// </summary>
public sealed record UpdateRollback
{
    /// <summary>True when the intake services are back in their recorded pre-update state.</summary>
    public required bool Restored { get; init; }

    /// <summary>Stable dot-key the UI resolves ("update.ready_to_install" / "update.services_not_restored").</summary>
    public required string Code { get; init; }

    /// <summary>True when the HTTP server is back in its recorded pre-update state.</summary>
    public bool HttpRestored { get; init; }

    /// <summary>True when the folder watcher is back in its recorded pre-update state.</summary>
    public bool WatcherRestored { get; init; }

    /// <summary>
    /// The success code is shared with a prepare that succeeded, so the UI shows the same key for
    /// both outcomes.
    /// </summary>
    public static UpdateRollback Ok() => new()
    {
        Restored = true,
        Code = "update.ready_to_install",
        HttpRestored = true,
        WatcherRestored = true
    };
}
