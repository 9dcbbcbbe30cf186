/*
 * Returns this device's identity asynchronously.
 */
namespace CalneRel.Services;

public interface IDeviceIdentityService
{
    Task<DeviceIdentity> GetAsync();
}
