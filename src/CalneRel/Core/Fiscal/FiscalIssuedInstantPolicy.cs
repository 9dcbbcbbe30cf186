using CalneRel.Models.Database;
using Transaction = CalneRel.Models.Database.Transaction;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// Reads a coupon's issuance instant as the document records it, from the one place it lives.
///
/// <see cref="Transaction.FiscalIssuedAtUtc"/> is the recorded issuance instant. Every consumer
/// that needs "what order, on what day, at what minute is this coupon" reads it here rather than
/// falling back to a local timestamp per call site.
/// </summary>
public static class FiscalIssuedInstantPolicy
{
    /// <summary>True when the coupon carries no recorded issuance instant.</summary>
    public static bool IsLegacy(CalneRel.Models.Database.Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        return !transaction.FiscalIssuedAtUtc.HasValue;
    }

    /// <summary>
    /// The coupon's issuance instant. The zone is carried by the value itself (<c>Kind = Utc</c>),
    /// never implied — a storage read hands it back as <c>Unspecified</c>, which .NET would treat
    /// as local.
    /// </summary>
    public static DateTime? IssuedAtUtc(CalneRel.Models.Database.Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // A null recorded instant marks a legacy row; each caller below falls back to
        // TransactionDate.
        if (transaction.FiscalIssuedAtUtc is not { } stored)
        {
            return null;
        }

        return FiscalInstant.FromStoredUtc(stored);
    }

    /// <summary>
    /// Whole Unix seconds of the issuance instant, or of the transaction date for a coupon with
    /// no recorded issuance instant.
    /// </summary>
    public static long CouponUnixSeconds(CalneRel.Models.Database.Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        if (IssuedAtUtc(transaction) is { } issuedUtc)
        {
            return FiscalInstant.ToUnixSeconds(issuedUtc);
        }

        // TransactionDate is taken by its own Kind; a Local or Unspecified value is read as
        // device-local time, not as Kosovo time.
        return new DateTimeOffset(transaction.TransactionDate).ToUnixTimeSeconds();
    }

    /// <summary>
    /// The instant a printed coupon records: the issuance instant when it was recorded, and the
    /// transaction date otherwise.
    /// </summary>
    public static DateTime PrintedInstantUtc(CalneRel.Models.Database.Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        if (IssuedAtUtc(transaction) is { } issuedUtc)
        {
            return issuedUtc;
        }

        // The transaction date is a local reading: an explicit conversion, not a
        // kind-reinterpreting read.
        return transaction.TransactionDate.ToUniversalTime();
    }

    /// <summary>
    /// The civil day of a printed coupon: the Kosovo date of the issuance instant when it was
    /// recorded, and the transaction date's own date otherwise.
    /// </summary>
    public static DateTime CivilDay(CalneRel.Models.Database.Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        if (IssuedAtUtc(transaction) is { } issuedUtc)
        {
            return FiscalInstant.KosovoCivilDate(issuedUtc);
        }

        // Legacy rows keep the device's own date and do not get a Kosovo conversion, so they can
        // differ from issued rows near midnight.
        return transaction.TransactionDate.Date;
    }
}
