/*
 * Offers two check-in entry points, one that runs only when due and one that runs at once, and
 * both return a DeviceCheckinOutcome.
 */
#nullable enable
namespace CalneRel.Services.Control;

public interface IDeviceCheckinService
{
    Task<DeviceCheckinOutcome> RunIfDueAsync(CancellationToken ct = default);
    Task<DeviceCheckinOutcome> RunNowAsync(CancellationToken ct = default);
}
