#nullable enable
namespace CalneRel.Services.Control;

/// <summary>Result of one <see cref="IDeviceCheckinService"/> run.</summary>
public sealed class DeviceCheckinOutcome
{
    /// <summary>True when this run sent a check-in.</summary>
    public bool Sent { get; init; }
}
