namespace CalneRel.Core;

/// <summary>
/// Final-cut device-binding decision for Tax Office activation/bootstrap.
///
/// Policy: in Production, automatic bootstrap is only permitted on an UNactivated machine. Once a
/// machine is activated (<see cref="DeviceActivationSettings.ActivationRequired"/> = true) the
/// coordinates (NUI/Branch/POS) arrive from the Tax Office agreement, so the automatic bootstrap path
/// is blocked and requires explicit operator recovery. Tests never block.
/// </summary>
public static class DeviceActivationPolicy
{
    /// <summary>
    /// True only when both hold; a test environment never blocks, whatever the activation state.
    /// </summary>
    public static bool BlocksAutomaticBinding(bool isProduction, bool activationRequired)
        => isProduction && activationRequired;
}
