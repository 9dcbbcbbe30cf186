/*
 * Checks whether a connector intake may proceed, returning a nullable ValidationError for the
 * operation, result mode and optional source identifiers.
 */
#nullable enable
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

public interface ISalesChannelIntakeGate
{
    Task<ValidationError?> CheckIntakeAsync(
        string operation,
        string resultMode,
        string? sourceSystem,
        string? sourceInstanceId,
        CancellationToken ct = default);
}
