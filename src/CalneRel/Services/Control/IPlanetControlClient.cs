/*
 * Sends device check-ins and support-upload requests to the control service. Each call returns a
 * ControlClientResult around its typed payload. IsConfigured is a synchronous property that
 * callers can read before making either call.
 */
#nullable enable
namespace CalneRel.Services.Control;

public interface IPlanetControlClient
{
    bool IsConfigured { get; }
    Task<ControlClientResult<DeviceCheckinAcceptedDto>> SubmitDeviceCheckinAsync(DeviceCheckinRequestDto request, CancellationToken ct = default);
    Task<ControlClientResult<SupportUploadGrantDto>> RequestSupportUploadAsync(SupportUploadRequestDto request, CancellationToken ct = default);
}
