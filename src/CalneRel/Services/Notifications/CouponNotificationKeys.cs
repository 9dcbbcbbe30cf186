using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Services.Notifications;

/// <summary>Per-conflict notification keys. The occurrence / subject index
/// makes these idempotent: re-running sync re-raises nothing, and a conflict that
/// resolves, recurs with a new attempt number raises a NEW notification instead of
/// reviving a closed one.</summary>
public static class CouponNotificationKeys
{
    /// <summary>One rejected upload = one occurrence (Event), closed once it was acted on.</summary>
    public static string Rejection(string transactionNumber, int attempt)
        => transactionNumber + ":" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Keyed by path + reason, NOT the document number.</summary>
    public static string ErpRejection(string filePath, string reason)
        => "erp:" + ShortHash(filePath + "|" + reason);

    /// <summary>One unconfirmed upload = one occurrence (Event), naming its coupon.</summary>
    public static string Unconfirmed(string transactionNumber, int attempt)
        => "unconfirmed:" + transactionNumber + ":"
           + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One failed coupon-direction cycle = one occurrence (Event).</summary>
    public static string SyncRecovery(DateTime cycleUtc)
        => "sync:" + cycleUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// No attempt or time part: every print failure of a transaction shares this one key.
    /// </summary>
    public static string PrintFailure(string transactionNumber)
        => "print:" + transactionNumber;

    /// <summary>Backup outcome (Gap 19).</summary>
    public static string Backup(DateTime runUtc)
        => "backup:" + runUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Year-seal outcome (Gap 9).</summary>
    public static string YearSealed(int year)
        => "year:" + year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Hashing UTF-8 bytes keeps the key the same for the same path and reason on any locale.
    /// </summary>
    private static string ShortHash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)), 0, 8).ToLowerInvariant();
}
