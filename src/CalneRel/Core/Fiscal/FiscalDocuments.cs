/*
 * Static helpers for fiscal records: a check that a returned quantity only moves forward, within
 * the original quantity, and a process-wide store for the application id that licences are
 * compared against. MatchesLicence fails until Register has stored a non-empty id.
 */
namespace CalneRel.Core.Fiscal;

/// <summary>
/// Write policy for fiscal records. Only returnedQuantity may advance,
/// and never past the original quantity.
/// </summary>
public static class FiscalRecordMutationPolicy
{
    public static bool CanAdvanceReturnedQuantity(
        decimal originalQuantity,
        decimal currentReturnedQuantity,
        decimal proposedReturnedQuantity)
    {
        if (originalQuantity < 0m || currentReturnedQuantity < 0m || proposedReturnedQuantity < 0m)
        {
            return false;
        }

        // Equal values pass. For example, with original 5 and current 2, proposals 2 through 5
        // pass, while 1 and 6 fail.
        return proposedReturnedQuantity >= currentReturnedQuantity && proposedReturnedQuantity <= originalQuantity;
    }
}

/// <summary>
/// The ATK-issued application identity. A licence matches only when it
/// carries the same application id.
/// </summary>
public static class AtkApplicationIdentity
{
    private static string _value = string.Empty;
    private static bool _registered;

    public static string Value => _value;

    public static bool IsDeclared => _value.Length > 0;

    public static long Numeric =>
        long.TryParse(_value, out var parsed) && parsed > 0 ? parsed : 0L;

    public static void Register(string? stamped)
    {
        var candidate = (stamped ?? string.Empty).Trim();
        // The flag is set before validation, so it stays true even when Register throws. In that
        // case the previous value is kept.
        _registered = true;
        if (candidate.Length == 0)
        {
            _value = string.Empty;
            return;
        }

        // Only ASCII digits pass this loop. TryParse then rejects values above long.MaxValue and
        // all-zero ids.
        foreach (var ch in candidate)
        {
            if (ch is < '0' or > '9')
            {
                throw new InvalidOperationException(
                    "TelradorAtkApplicationId must be the digits ATK issued for this application.");
            }
        }

        if (!long.TryParse(candidate, out var numeric) || numeric <= 0)
        {
            throw new InvalidOperationException("TelradorAtkApplicationId must be a positive number.");
        }

        _value = candidate;
    }

    public static bool MatchesLicence(string? licenceApplicationId)
    {
        var licence = (licenceApplicationId ?? string.Empty).Trim();
        // Only the licence side is trimmed here, because the stored value was trimmed on
        // registration. The comparison is ordinal.
        return IsDeclared && licence.Length > 0 && string.Equals(licence, _value, StringComparison.Ordinal);
    }

    public static bool IsRegistered => _registered;

    /// <summary>Always clears both values.</summary>
    public static void ResetForTests()
    {
        _value = string.Empty;
        _registered = false;
    }
}
