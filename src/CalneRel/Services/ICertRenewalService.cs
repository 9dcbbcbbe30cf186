/*
 * Runs certificate renewal on a background loop or once on demand.
 */
namespace CalneRel.Services;

public interface ICertRenewalService
{
    Task StartBackgroundLoopAsync(TimeSpan interval, CancellationToken ct = default);
    Task<bool> AttemptRenewalAsync(CancellationToken ct = default);
}
