#nullable enable
namespace CalneRel.Services.Control;

// Wire DTOs of IPlanetControlClient. The repo holds no field list for them (no endpoint or JSON
// names anywhere); their members come with PlanetControlClient and its callers.

/// <summary>Signed device check-in sent to the control service.</summary>
public sealed class DeviceCheckinRequestDto
{
}

/// <summary>The control service's acceptance of a device check-in.</summary>
public sealed class DeviceCheckinAcceptedDto
{
}

/// <summary>Signed request for a support-bundle upload grant.</summary>
public sealed class SupportUploadRequestDto
{
}

/// <summary>The upload grant returned for a support bundle.</summary>
public sealed class SupportUploadGrantDto
{
}
