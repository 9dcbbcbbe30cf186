/*
 * Holds a captured ten-thousandths price and print scale, or problem text.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record UnitPriceCaptureResult(
    long E4,
    int Scale,
    string? Problem)
{
    public bool IsCaptured => Problem == null;
}
