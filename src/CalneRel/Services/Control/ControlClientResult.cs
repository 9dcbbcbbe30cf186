#nullable enable
namespace CalneRel.Services.Control;

/// <summary>
/// Wrapper for one control-service call (<see cref="IPlanetControlClient"/>): every outcome,
/// transport failures included, comes back as a result with a stable error code.
/// </summary>
public sealed class ControlClientResult<T>
{
    public bool Ok { get; init; }
    public T? Value { get; init; }
    public string? ErrorCode { get; init; }
    public int? HttpStatus { get; init; }
    public string? CorrelationId { get; init; }
}
