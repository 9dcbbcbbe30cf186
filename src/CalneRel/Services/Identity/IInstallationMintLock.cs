/*
 * Tries to acquire a lock within a timeout. A null result means it was not acquired, and the
 * returned IDisposable is the handle to dispose.
 */
#nullable enable
namespace CalneRel.Services.Identity;

public interface IInstallationMintLock
{
    Task<IDisposable?> TryAcquireAsync(TimeSpan timeout, CancellationToken ct = default);
}
