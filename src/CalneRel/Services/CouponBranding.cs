namespace CalneRel.Services;

/// <summary>
/// Coupon branding reads: the business logo file and the coupon font family.
/// </summary>
public static class CouponBranding
{
    /// <summary>Profile-scoped path to the coupon logo (<c>business_logo.png</c> in the data directory).</summary>
    public static string BusinessLogoPath =>
        Path.Combine(ProfilePaths.DataDirectory, "business_logo.png");

    public static bool HasBusinessLogo
    {
        // An exception from the path lookup or the existence check counts as no logo rather than
        // crashing the coupon render.
        get { try { return File.Exists(BusinessLogoPath); } catch { return false; } }
    }

    /// <summary>Reads the logo bytes, or null when absent or unreadable. The bytes are not
    /// checked to be a valid image.</summary>
    public static byte[]? TryReadBusinessLogo()
    {
        // The file can disappear between the existence check and the read; that race also returns
        // null.
        try { return HasBusinessLogo ? File.ReadAllBytes(BusinessLogoPath) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Font family for the coupon text body, from the profile preferences
    /// <c>coupon_font_family</c> key. Absent, blank or unreadable returns the default
    /// <c>Consolas</c>.
    /// </summary>
    public static string CouponFontFamily
    {
        get
        {
            try
            {
                var v = ProfilePreferences.Get("coupon_font_family", "Consolas");
                // A value surrounded by spaces is trimmed, so "  Arial " becomes "Arial".
                return string.IsNullOrWhiteSpace(v) ? "Consolas" : v.Trim();
            }
            catch { return "Consolas"; }
        }
    }
}
