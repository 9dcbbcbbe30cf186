using System.Collections.Generic;
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

/// <summary>
/// Handshake caller-identification record (Story 09.08, BR-01).
/// </summary>
public sealed record ConnectorCapabilityHandshake(
    string SourceSystem,
    string SourceInstanceId,
    string ResultCapability);

/// <summary>
/// Outcome of observing a connector capability handshake (Story 09.08, BR-05).
/// </summary>
public sealed record ConnectorCapabilityObservationResult(
    bool Success,
    IReadOnlyList<ValidationError> Errors);
