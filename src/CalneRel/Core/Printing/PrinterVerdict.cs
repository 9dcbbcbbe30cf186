namespace CalneRel.Core.Printing;

/// <summary>Whether a driver may print a fiscal coupon; see <see cref="PrinterCapabilityPolicy"/>.</summary>
public enum PrinterVerdict
{
    Allowed,
    BlockedIncapable,
    BlockedUnknown,
    BlockedPaperWidth,
}
