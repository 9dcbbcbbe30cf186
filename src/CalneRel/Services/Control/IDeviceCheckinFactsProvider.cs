/*
 * Gathers DeviceCheckinFacts in one asynchronous call with optional cancellation.
 */
#nullable enable
using CalneRel.Core.Control;

namespace CalneRel.Services.Control;

public interface IDeviceCheckinFactsProvider
{
    Task<DeviceCheckinFacts> GatherAsync(CancellationToken ct = default);
}
