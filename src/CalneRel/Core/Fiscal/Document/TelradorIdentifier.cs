/*
 * Carries the Telrador identifier value with an optional problem describing its absence.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record TelradorIdentifier(string Value, SnapshotProblem? Missing);
