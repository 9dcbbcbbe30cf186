namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// A pure, deterministic preview projection of a coupon: the same immutable snapshot
/// flows through the same <see cref="ReceiptLayout"/> the print and PDF renderers consume,
/// so a preview and the eventual print are composed from IDENTICAL receipt blocks and
/// cannot diverge on content. This type performs no rendering, no I/O and no storage read —
/// it only projects an in-memory snapshot that the issuing flow has already composed.
/// </summary>
public abstract record PreviewResult
{
    /// <summary>
    /// The private constructor closes the hierarchy, so Ready and Blocked are the only results and
    /// a switch over them covers every case.
    /// </summary>
    private PreviewResult() { }

    /// <summary>
    /// The snapshot composed into renderable blocks. <see cref="IsPrintable"/> is TRUE only
    /// when the fiscal print requirements were met; otherwise the coupon is explicitly
    /// marked non-printable and <see cref="Warnings"/> lists what blocked printing, while
    /// the full structure is still shown for inspection.
    /// </summary>
    public sealed record Ready(
        IReadOnlyList<ReceiptBlock> Blocks,
        bool IsPrintable,
        IReadOnlyList<SnapshotProblem> Warnings) : PreviewResult;

    /// <summary>
    /// The snapshot is missing data the fiscal document is built from. There is no partial
    /// coupon to show; the caller gets the full list of problems instead of a render.
    /// </summary>
    public sealed record Blocked(IReadOnlyList<SnapshotProblem> Problems) : PreviewResult;
}

/// <summary>
/// Stateless and static: the same document and language always give the same blocks and the same
/// printability.
/// </summary>
public static class CouponPreviewProjection
{
    /// <summary>
    /// Projects the snapshot through the shared <see cref="ReceiptLayout"/> into a
    /// <see cref="PreviewResult"/>. Never mutates the snapshot.
    /// </summary>
    public static PreviewResult Build(FiscalReceiptDocument document, ReceiptLanguage language)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));

        // The SAME composition the print and PDF renderers consume — no second, possibly
        // divergent, layout path.
        var layoutResult = ReceiptLayout.Build(document, language);
        // A blocked layout ends the preview before the emblem check, so emblem problems only ever
        // appear beside a full set of blocks.
        if (layoutResult is not LayoutResult.Ready ready)
        {
            // The cast holds only while LayoutResult has no result besides Ready and Blocked; any
            // other result would throw InvalidCastException here.
            return new PreviewResult.Blocked(((LayoutResult.Blocked)layoutResult).Problems);
        }

        // The fiscal emblem is part of the mandated header: a missing OR unapproved asset
        // marks the coupon non-printable while still showing its structure. Evaluated from
        // the printed bytes only.
        var problem = FiscalEmblemGate.Validate(document.FiscalEmblemPng);
        // Holds at most one warning, because the emblem gate reports only the first problem it
        // finds; an empty array means printable.
        var warnings = problem is null ? Array.Empty<SnapshotProblem>() : new[] { problem };
        return new PreviewResult.Ready(ready.Blocks, IsPrintable: problem is null, warnings);
    }
}
