using System;
using CalneRel.Core;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Result of one device-binding evaluation: the decision plus the context
/// needed for callers' gates.
/// </summary>
public sealed class DeviceBindingEvaluation
{
    /// <summary>
    /// Required: an evaluation cannot be built without its decision; every other member has a
    /// default.
    /// </summary>
    public required DeviceBindingResult Result { get; init; }

    /// <summary>True only when binding actually applied.</summary>
    public bool Applicable { get; init; }

    /// <summary>True when ATK is in the production environment context.</summary>
    public bool IsProduction { get; init; }

    public bool EnforcementEnabled { get; init; }
    public bool ActivationRequired { get; init; }
    /// <summary>
    /// Thumbprint and serial hash default to empty strings, not null, so callers can compare or log
    /// them without null checks.
    /// </summary>
    public string CertThumbprint { get; init; } = "";
    public string CurrentSerialHash { get; init; } = "";
    public DeviceBindingInput Input { get; init; } = new();
}

/// <summary>Evaluated binding status consumed by the status surface.</summary>
public sealed class DeviceBindingStatus
{
    public bool Applicable { get; init; }
    public bool IsProduction { get; init; }
    public bool HasBinding { get; init; }
    public string Code { get; init; } = "";
    public DeviceBindingDecision? Decision { get; init; }
    /// <summary>
    /// Only masked serials are members here; the status surface never receives the raw values
    /// through this type.
    /// </summary>
    public string BoundSerialMasked { get; init; } = "";
    public string CurrentSerialMasked { get; init; } = "";
    public DateTime? EstablishedAtUtc { get; init; }
}
