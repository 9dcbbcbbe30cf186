namespace CalneRel.Core.Connector;

/// <summary>What <see cref="ConnectorLegacyForwarder.ForwardToInboxAsync"/> did with a payload.</summary>
public enum ConnectorForwardOutcome
{
    Forwarded,
    DuplicateReplay,
    Conflict,
}
