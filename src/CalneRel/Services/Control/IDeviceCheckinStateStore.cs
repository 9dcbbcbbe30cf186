/*
 * Persists DeviceCheckinState through a load and save pair. SaveAsync returns nothing to check.
 */
#nullable enable
using CalneRel.Core.Control;

namespace CalneRel.Services.Control;

public interface IDeviceCheckinStateStore
{
    Task<DeviceCheckinState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(DeviceCheckinState state, CancellationToken ct = default);
}
