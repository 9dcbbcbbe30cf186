using System.Text.Json.Serialization;

namespace CalneRel.Core.Support;

/// <summary>
/// A structured record of a timeable app action, for support diagnosis. Terse short JSON names keep
/// the serialized form small:
///   t/c/p/o/ms — when, which component, which phase, the outcome and the duration;
///   code       — a stable error code for refusals/failures;
///   cid        — the id of the document the event concerns;
///   fp         — the error fingerprint.
/// </summary>
public sealed class SupportEvent
{
    /// <summary>UTC timestamp.</summary>
    [JsonPropertyName("t")] public string AtUtc { get; init; } = "";
    /// <summary>
    /// Serialized as "c"; the one-letter names keep every event small in the bundle.
    /// </summary>
    [JsonPropertyName("c")] public string Component { get; init; } = "";
    [JsonPropertyName("p")] public string Phase { get; init; } = "";
    /// <summary>
    /// Codes, correlation id and fingerprint are optional, but these core fields default to empty
    /// strings, never null.
    /// </summary>
    [JsonPropertyName("o")] public string Outcome { get; init; } = "";
    /// <summary>Milliseconds — only where the event wraps a measurable operation.</summary>
    [JsonPropertyName("ms")] public long? DurationMs { get; init; }

    /// <summary>The stable error code, when the outcome is a refusal or failure.</summary>
    [JsonPropertyName("code")] public string? Code { get; init; }
    /// <summary>The document/evidence id — the correlation join key.</summary>
    [JsonPropertyName("cid")] public string? CorrelationId { get; init; }
    /// <summary>The error fingerprint.</summary>
    [JsonPropertyName("fp")] public string? Fingerprint { get; init; }
}
