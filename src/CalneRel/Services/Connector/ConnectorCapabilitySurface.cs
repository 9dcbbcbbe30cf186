using System.Collections.Generic;
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

/// <summary>
/// Handshake caller-identification record.
/// </summary>
public sealed record ConnectorCapabilityHandshake(
    string SourceSystem,
    string SourceInstanceId,
    string ResultCapability);

/// <summary>
/// Outcome of observing a connector capability handshake.
/// </summary>
public sealed record ConnectorCapabilityObservationResult(
    bool Success,
    IReadOnlyList<ValidationError> Errors);
