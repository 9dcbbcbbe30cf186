namespace CalneRel.Core.Ipc;

/// <summary>Gate-then-store result consumed by the platform rejection mapping.</summary>
public sealed record SalesAgentInsertResult(
    SalesAgentAuthorizationResult Authorization,
    bool Enqueued,
    string? MessageId);

/// <summary>
/// Gate-then-store pipeline shared by the platform receivers. The consent gate runs before the
/// payload is read or stored.
/// </summary>
public static class SalesAgentInsertPipeline
{
    public static SalesAgentInsertResult Execute(
        SalesAgentConsent consent,
        IReadOnlyList<string>? callerPackages,
        string? configuredApprovedPackage,
        Func<string?> readPayload,
        Func<string, (bool accepted, string? messageId)> enqueue)
    {
        // Authorization runs before readPayload, so a refused caller never has its payload read.
        var authorization = SalesAgentAuthorization.Decide(consent, callerPackages, configuredApprovedPackage);
        if (authorization != SalesAgentAuthorizationResult.Allowed)
        {
            return new SalesAgentInsertResult(authorization, false, null);
        }

        var payload = readPayload();
        // An empty or whitespace payload is reported as Allowed but not enqueued, with no message
        // id.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return new SalesAgentInsertResult(authorization, false, null);
        }

        var (accepted, messageId) = enqueue(payload);
        // A blank id from the enqueue delegate, such as the empty one on Invalid, is normalized to
        // null.
        return new SalesAgentInsertResult(authorization, accepted, string.IsNullOrWhiteSpace(messageId) ? null : messageId);
    }
}
