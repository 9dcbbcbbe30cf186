namespace CalneRel.Core.Legal;

/// <summary>Whether the current legal policy bundle has a recorded acceptance.</summary>
public enum PolicyAcceptanceStatus
{
    NotAccepted,
    OutdatedBundle,
    Current,
}
