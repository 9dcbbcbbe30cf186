namespace CalneRel.Core.Connector;

/// <summary>Who asks <see cref="SalesChannelPolicy.Decide"/> to write as a fiscal sale or reversal.</summary>
public enum SalesChannelOrigin
{
    InternalPosSale,
    InternalPosReversal,
    ConnectorCommand,
    ActivationMaintenance,
    RuntimeMaintenance,
    InternalRemediationResult,
}
