/*
 * Pairs a license payload with algorithm, key id and signature strings, each empty by default.
 */
#nullable enable

namespace CalneRel.Core.Licensing;

public sealed record LicenseEnvelope
{
    public LicensePayload Payload { get; init; } = new();
    public string Alg { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Signature { get; init; } = "";
}
