/*
 * Carries a frozen QR payload with an optional problem describing its absence.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record FrozenQr(string Payload, SnapshotProblem? Missing);
