namespace CalneRel.Core.Connector;

/// <summary>
/// Where a command travels and how its result is reported.
/// </summary>
public readonly record struct ConnectorDelivery(string Transport, string ResultMode)
{
    /// <summary>Default until a connector file asks otherwise: the path every connector has always used.</summary>
    public static ConnectorDelivery FileDrop { get; } =
        new("FILE_DROP", ConnectorResultDelivery.DefaultMode("FILE_DROP"));

    /// <summary>
    /// Resolve a declared (transport, resultMode) pair to a deliverable one.
    ///
    /// Throws for a mode the transport cannot carry rather than downgrading it: validation rejects that pair
    /// at intake, so reaching it here would mean code built an outbound command without validating it.
    /// </summary>
    public static ConnectorDelivery Resolved(string? transport, string? mode)
    {
        // The transport is passed through as given, not trimmed, unlike the stored-command path
        // below.
        var decision = ConnectorResultDelivery.Resolve(transport, mode);
        if (!decision.IsAccepted)
            throw new ArgumentException($"resultMode '{mode}' is not deliverable over '{transport}'.", nameof(mode));
        // The transport is taken as declared; only the mode comes from the decision.
        return new ConnectorDelivery(transport!, decision.Mode!);
    }

    /// <summary>Delivery fields off a stored command, for status and cancellation, which touch only its file.</summary>
    public static ConnectorDelivery FromStored(string? transport, string? mode)
    {
        // An empty or blank stored transport means the command came through the default file drop.
        var resolvedTransport = string.IsNullOrWhiteSpace(transport)
            ? "FILE_DROP"
            : transport.Trim();
        var decision = ConnectorResultDelivery.Resolve(resolvedTransport, mode);
        // A stored mode that no longer resolves falls back to the transport's default, so the row stays usable.
        return new ConnectorDelivery(
            resolvedTransport,
            decision.IsAccepted ? decision.Mode! : ConnectorResultDelivery.DefaultMode(resolvedTransport));
    }

    /// <summary>
    /// Whether a result file is written depends on both transport and mode, never on mode alone.
    /// </summary>
    public bool PublishesResultFile => ConnectorResultDelivery.PublishesResultFile(Transport, ResultMode);
}

/// <summary>What a legacy forwarding attempt did, with where the payload ended up.</summary>
public sealed record ConnectorForwardResult(ConnectorForwardOutcome Outcome, string DestinationPath);
