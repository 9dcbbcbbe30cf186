/*
 * Reports Sales Agent consent as unsupported and disabled: reads return a fixed disabled value,
 * while any attempt to change consent throws.
 */
using System;
using CalneRel.Core.Ipc;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// No-op fallback for non-Android platforms.
/// </summary>
public sealed class DefaultSalesAgentConsentService : ISalesAgentConsentService
{
    public bool IsSupported => false;
    /// <summary>
    /// The package name is returned even though consent can never be enabled here.
    /// </summary>
    public string ApprovedPackage => "org.peldavia.sale";
    public SalesAgentConsent Read() => SalesAgentConsent.Disabled;
    public bool RequiresReauthorization => false;
    /// <summary>
    /// Callers should check IsSupported first, because Enable and Disable always throw
    /// PlatformNotSupportedException.
    /// </summary>
    public SalesAgentConsent Enable(string operatorId, string operatorName) =>
        throw new PlatformNotSupportedException("Sales Agent IPC consent is only available on Android.");
    public SalesAgentConsent Disable() =>
        throw new PlatformNotSupportedException("Sales Agent IPC consent is only available on Android.");
}
