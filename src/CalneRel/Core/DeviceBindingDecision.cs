namespace CalneRel.Core;

/// <summary>What <see cref="DeviceBindingGuard.Decide"/> answers for new fiscal issuance.</summary>
public enum DeviceBindingDecision
{
    Allow,
    WarnAllow,
    BindOnFirstUse,
    Block,
}
