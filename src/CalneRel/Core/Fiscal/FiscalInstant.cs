using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// The single source of truth for what instant a fiscal coupon records, in one representation.
///
/// The order's *instant* is a UTC value and the order's *day* is its Kosovo civil date, so
/// ordering and day selection cannot disagree with each other, and neither depends on the
/// device's local zone.
/// </summary>
public static class FiscalInstant
{
    /// <summary>The Kosovo time zone, as the receipt clock resolves it.</summary>
    public static TimeZoneInfo KosovoZone() => ReceiptClock.KosovoZone();

    /// <summary>
    /// The Kosovo wall-clock reading of an instant, as the device's timezone database renders it.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The zone is unavailable. There is deliberately NO fallback to the device's own zone: a date
    /// stamp that silently means the wrong jurisdiction's midnight reports legitimate coupons into
    /// the wrong day's totals, which is worse than a coupon that cannot be composed at all.
    /// </exception>
    public static DateTimeOffset ToKosovo(DateTime utc)
    {
        // Checked before the zone lookup, so a Local or Unspecified value fails with an argument
        // error, not as a zone failure.
        RequireUtc(utc, nameof(utc));

        var zone = KosovoZone()
            ?? throw new InvalidOperationException(
                "No timezone database is available, so a Kosovo civil date cannot be produced. "
                + "Refusing rather than printing the device's own idea of the date.");

        // new DateTimeOffset on a Utc value gives offset zero, so the conversion shifts from real
        // UTC and not from the device's zone.
        return TimeZoneInfo.ConvertTime(new DateTimeOffset(utc), zone);
    }

    /// <summary>The coupon's Kosovo civil date — the only day it may be grouped or reported under.</summary>
    public static DateTime KosovoCivilDate(DateTime utc) => ToKosovo(utc).Date;

    /// <summary>
    /// Whole seconds since the Unix epoch (1970-01-01T00:00:00Z) for an explicitly-UTC instant.
    /// </summary>
    public static long ToUnixSeconds(DateTime utc)
    {
        // Without the check, an Unspecified value would be read as local by the DateTimeOffset
        // constructor and move the seconds by the device's offset.
        RequireUtc(utc, nameof(utc));
        return new DateTimeOffset(utc).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Reinterprets a value read back from storage as UTC.
    ///
    /// Storage returns <see cref="DateTimeKind.Unspecified"/>, which .NET would otherwise treat
    /// as <b>local</b> time. The name also states the contract: nothing is converted, the stored
    /// reading was already UTC.
    /// </summary>
    public static DateTime FromStoredUtc(DateTime stored)
    {
        if (stored.Kind != DateTimeKind.Utc)
        {
            // SpecifyKind relabels the ticks without shifting them: 10:00 stored stays 10:00 UTC.
            return DateTime.SpecifyKind(stored, DateTimeKind.Utc);
        }

        return stored;
    }

    private static void RequireUtc(DateTime value, string name)
    {
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "A fiscal instant must be explicitly UTC; got Kind=" + value.Kind + ". "
                + "Storage returns Unspecified — call FromStoredUtc first rather than letting the "
                + "runtime read it as local time.",
                name);
        }
    }
}

/// <summary>
/// The instant a coupon is issued at: its UTC reading and the Kosovo wall-clock reading of it.
/// </summary>
public sealed record FiscalIssuanceInstant(
    DateTime IssuedAtUtc,
    DateTime KosovoCivil);

/// <summary>
/// The outcome of reading the issuance clock: an instant, or a refusal code with its detail.
/// </summary>
public sealed record FiscalIssuanceDecision(
    FiscalIssuanceInstant? Instant,
    string? RefusalCode,
    string? Detail)
{
    public bool IsRefused => RefusalCode is not null;
}

/// <summary>
/// The one instant a coupon is issued at.
///
/// The clock is read once, after every precondition has passed, and the same reading provides
/// both the UTC instant and the Kosovo civil reading, so the artifacts one coupon produces cannot
/// disagree about the second or the day they record.
/// </summary>
public static class FiscalIssuanceClock
{
    /// <summary>
    /// The instant a coupon is being issued at, or the reason it cannot be read yet.
    ///
    /// <paramref name="nowUtc"/> is a provider rather than a <c>DateTime</c> on purpose: the clock
    /// is read <b>once</b>, inside, after every precondition has passed, and the result is returned
    /// to the caller because nothing downstream may read it again.
    /// </summary>
    /// <param name="clockIsAcceptable">
    /// Whether the device clock is within issuance policy of ATK. Passed in, not derived here.
    /// </param>
    /// <param name="drift">The measured offset, for the refusal's detail only.</param>
    public static FiscalIssuanceDecision Resolve(
        bool clockIsAcceptable,
        TimeSpan? drift,
        Func<DateTime> nowUtc,
        Func<TimeZoneInfo?>? zone = null)
    {
        ArgumentNullException.ThrowIfNull(nowUtc);

        if (!clockIsAcceptable)
        {
            // With no measurement, the detail reports 0s; the refusal itself depends only on
            // clockIsAcceptable.
            var measured = drift?.TotalSeconds ?? 0;
            return new FiscalIssuanceDecision(
                Instant: null,
                RefusalCode: FiscalIssuanceClock.RefusalCodes.ClockDrift,
                Detail: $"The device clock differs from ATK by {measured:F0}s, beyond the issuance policy.");
        }

        // The zone provider can be injected; the default reads the receipt clock's Kosovo zone.
        var kosovo = (zone ?? FiscalInstant.KosovoZone)();
        // The zone is resolved before the clock is read, so a refusal never uses up the single
        // reading.
        if (kosovo is null)
        {
            return new FiscalIssuanceDecision(
                Instant: null,
                RefusalCode: FiscalIssuanceClock.RefusalCodes.ZoneUnavailable,
                Detail:
                    "No timezone database is available, so the coupon's Kosovo civil day cannot be "
                    + "determined. Refusing rather than dating it by the device's own local time.");
        }

        // The ONE reading. Everything below is arithmetic on it.
        var utc = nowUtc();
        // Thrown, not refused: a non-UTC provider is a caller error and not a runtime condition.
        if (utc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                $"The issuance clock must return an explicitly UTC value; got Kind={utc.Kind}.",
                nameof(nowUtc));
        }

        // .DateTime drops the offset and gives an Unspecified wall-clock value; for example 22:30Z
        // in summer (UTC+2) becomes 00:30 on the next day.
        var kosovoCivil = TimeZoneInfo.ConvertTime(new DateTimeOffset(utc), kosovo).DateTime;

        return new FiscalIssuanceDecision(
            Instant: new FiscalIssuanceInstant(utc, kosovoCivil),
            RefusalCode: null,
            Detail: null);
    }

    /// <summary>
    /// The refusal codes the issuance layer names, collected in one place.
    /// </summary>
    public static class RefusalCodes
    {
        /// <summary>
        /// The codes are stable strings that callers may match on; changing them breaks those
        /// matches.
        /// </summary>
        public const string ClockDrift = "ISSUANCE_CLOCK_DRIFT";
        public const string ZoneUnavailable = "ISSUANCE_TIMEZONE_UNAVAILABLE";
    }
}
