/*
 * Holds auto-start state and operation outcomes. AutoStartStatus is a snapshot of whether
 * auto-start is supported, enabled or stale, and AutoStartResult pairs a success flag and message
 * with one of those snapshots. The null service is for platforms without support, and builds every
 * result from its own GetStatus.
 */
namespace CalneRel.Services;

public sealed class AutoStartStatus
{
    public bool IsSupported { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsStale { get; init; }
    public bool IsDevBuild { get; init; }
    public string ExePath { get; init; } = "";
    public string? StoredPath { get; init; }
    public string Detail { get; init; }
}

public sealed class AutoStartResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Defaults to an empty status, so Status is non-null even when a result is built without one.
    /// </summary>
    public AutoStartStatus Status { get; init; } = new();

    public static AutoStartResult Success(string message, AutoStartStatus status) => new() { Ok = true, Message = message, Status = status };
    public static AutoStartResult Fail(string message, AutoStartStatus status) => new() { Ok = false, Message = message, Status = status };
}

/// <summary>
/// Auto-start stand-in for platforms other than Windows.
/// </summary>
public sealed class NullAutoStartService : IAutoStartService
{
    public bool IsSupported => false;

    public AutoStartStatus GetStatus() => new() { IsSupported = false, Detail = "Auto-start is available on Windows only." };

    /// <summary>
    /// Ignores allowDevBuild and always fails, because nothing can be registered on this platform.
    /// </summary>
    public AutoStartResult Enable(bool allowDevBuild = false)
        => AutoStartResult.Fail("Auto-start is available on Windows only.", GetStatus());

    /// <summary>
    /// Reports success rather than failure, so turning auto-start off is not treated as an error
    /// when there is nothing to remove.
    /// </summary>
    public AutoStartResult Disable()
        => AutoStartResult.Success("Not applicable on this platform.", GetStatus());
}
