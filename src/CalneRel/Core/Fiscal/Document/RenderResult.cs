using System.Collections.Generic;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// Whether a printable document could be produced from a snapshot. The
/// renderers return one of these rather than throwing at the printer edge,
/// so a bad snapshot is reported where the cashier can act on it. The
/// family is closed: there is no third outcome a renderer must invent.
/// </summary>
public abstract record RenderResult
{
    /// <summary>
    /// The private constructor keeps every subtype nested here, so a switch over Ready and Blocked
    /// covers every result.
    /// </summary>
    private RenderResult() { }

    /// <summary>Rendering produced a legal printable document.</summary>
    public sealed record Ready(FiscalReceiptDocument Document) : RenderResult;

    /// <summary>
    /// The snapshot was not printable; <paramref name="Problems"/> names what
    /// was missing as operator-readable instructions.
    /// </summary>
    public sealed record Blocked(IReadOnlyList<SnapshotProblem> Problems) : RenderResult;
}
