using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>Renders <see cref="FiscalReceiptSnapshot.IssuedAtUtcTicks"/> for the reader. True-UTC timestamps are shown
/// in the Kosovo clock (CET/CEST); others are shown in the machine's local time. The zone is looked up per call.</summary>
public static class ReceiptClock
{
    /// <summary>Windows id first, then IANA ids.</summary>
    static readonly string[] ZoneIds = { "Central European Standard Time", "Europe/Belgrade", "Europe/Sarajevo" };

    /// <summary>The Kosovo clock (CET/CEST), or null when the runtime ships none of the zone ids.</summary>
    public static TimeZoneInfo? KosovoZone()
    {
        // Order matters: the Windows id is tried first, and the IANA ids cover runtimes that only
        // know those. The first id that resolves wins.
        foreach (var id in ZoneIds)
        {
            // A missing or corrupt zone only moves on to the next id and never escapes to the
            // caller.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { /* try the next id */ }
            catch (InvalidTimeZoneException) { /* try the next id */ }
        }
        return null; // none of the zone ids is available; the caller falls back to local time
    }

    /// <summary>The UTC ticks formatted as "dd/MM/yyyy HH:mm", or blank for an un-parseable or out-of-range value.</summary>
    public static string Format(string ticks, bool? isTrueUtc)
    {
        // The range check runs before the DateTime constructor, which would throw for ticks
        // outside its range. A non-numeric, empty or out-of-range string prints as blank rather
        // than failing the receipt.
        if (!long.TryParse(ticks, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticksUtc)
            || ticksUtc < DateTime.MinValue.Ticks || ticksUtc > DateTime.MaxValue.Ticks) return "";

        // The ticks are read as UTC whether or not the source is known to be true UTC. Only the
        // display zone depends on isTrueUtc.
        var dtu = new DateTime(ticksUtc, DateTimeKind.Utc);

        // Not known to be true UTC: shown in the machine's local time.
        if (isTrueUtc != true)
            return dtu.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        // The zone is looked up on each call, so the result follows the runtime's current zone
        // data.
        var date = KosovoZone() is { } kosovo
            ? TimeZoneInfo.ConvertTimeFromUtc(dtu, kosovo)
            : dtu.ToLocalTime(); // no zone data to localise with
        return date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    }
}
