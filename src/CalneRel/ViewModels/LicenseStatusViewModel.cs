/*
 * Fetches the license status from the service and turns it into banner text and severity, in a
 * fixed order of precedence. If the fetch fails, the banner is hidden. Next, a verified license
 * whose scope blocks issuance shows a danger banner. Otherwise the lifecycle state picks the text,
 * and only an Active license in a matching business scope hides the banner. Each banner property
 * raises a change event only when its value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalneRel.Core.Licensing;
using CalneRel.Services.Licensing;
using CalneRel.Views;

namespace CalneRel.ViewModels;

/// <summary>
/// Owns the license status banner. The banner is hidden for a healthy Active license in the
/// matching business scope; otherwise it maps the live state to its title/body/severity.
/// </summary>
public class LicenseStatusViewModel : INotifyPropertyChanged
{
    private readonly ILicenseService _license;

    public LicenseStatusViewModel(ILicenseService license)
    {
        _license = license;
    }

    /// <summary>Pull the live license state and update the banner. Never throws.</summary>
    public async Task RefreshAsync()
    {
        LicenseUiStatus s;
        // If the fetch throws, only the visibility is turned off, and the previous title, body and
        // severity stay in place.
        try
        {
            s = await _license.GetStatusAsync();
        }
        catch
        {
            IsBannerVisible = false;
            return;
        }

        // A verified license whose scope blocks issuance takes precedence over the lifecycle state.
        if (s.HasVerifiedLicense && s.ScopeBlocksIssuance)
        {
            Show(Resources.Strings.AppResources.LicBannerScopeBlockedTitle,
                 LicenseScopeText.Full(s.Scope),
                 AlertBannerSeverity.Danger);
            return;
        }

        switch (s.State)
        {
            case LicenseState.Active:
                // An Active license in a scope that does not match shows a warning that has no
                // body.
                if (s.BusinessScopeMatches)
                    IsBannerVisible = false;            // healthy, right location — no nag
                else
                    Show(Resources.Strings.AppResources.LicBannerScopeMismatch, "", AlertBannerSeverity.Warning);
                break;
            case LicenseState.ExpiringSoon:
                Show(string.Format(Resources.Strings.AppResources.LicBannerExpiringFormat, DaysUntil(s)),
                     "", AlertBannerSeverity.Warning);
                break;
            case LicenseState.NotYetValid:
                Show(Resources.Strings.AppResources.LicBannerNotYetValid, "", AlertBannerSeverity.Warning);
                break;
            case LicenseState.Expired:
                // An expired license still in grace gets a warning that shows the grace end date;
                // after grace the banner turns to danger.
                if (s.ExpiredInGrace)
                    Show(Resources.Strings.AppResources.LicBannerGraceTitle,
                         string.Format(Resources.Strings.AppResources.LicBannerGraceBodyFormat, GraceEndLocal(s)),
                         AlertBannerSeverity.Warning);
                else
                    Show(Resources.Strings.AppResources.LicBannerExpiredTitle,
                         Resources.Strings.AppResources.LicBannerExpiredBody,
                         AlertBannerSeverity.Danger);
                break;
            case LicenseState.Missing:
                Show(Resources.Strings.AppResources.LicBannerMissingTitle,
                     Resources.Strings.AppResources.LicBannerMissingBody,
                     AlertBannerSeverity.Warning);
                break;
            // Any other state value is shown as an invalid license.
            default:
                Show(Resources.Strings.AppResources.LicBannerInvalidTitle,
                     Resources.Strings.AppResources.LicBannerInvalidBody,
                     AlertBannerSeverity.Danger);
                break;
        }
    }

    /// <summary>Days from now (UTC) until VALID UNTIL, rounded up and floored at 0.</summary>
    private static int DaysUntil(LicenseUiStatus s)
    {
        if (s.Payload is null) return 0;
        // Example: a validity end 2.2 days away rounds up to 3. An end 3.5 days in the past gives
        // -3, which is floored to 0.
        var days = (int)Math.Ceiling((ToUtc(s.Payload.ValidUntil) - DateTime.UtcNow).TotalDays);
        return days < 0 ? 0 : days;
    }

    /// <summary>Last grace day as a local <c>dd/MM/yyyy</c> string.</summary>
    private static string GraceEndLocal(LicenseUiStatus s)
    {
        // The grace end falls back to the validity end, and then to the current time when there is
        // no payload.
        var end = s.GraceEndsAtUtc ?? (s.Payload is null ? DateTime.UtcNow : ToUtc(s.Payload.ValidUntil));
        return end.ToLocalTime().ToString("dd/MM/yyyy");
    }

    private static DateTime ToUtc(DateTime dt)
        => dt.Kind != DateTimeKind.Unspecified ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);

    private void Show(string title, string body, AlertBannerSeverity severity)
    {
        BannerTitle = title;
        BannerBody = body;
        BannerSeverity = severity;
        // Visibility is set last, so the title, body and severity are already updated when the
        // banner appears.
        IsBannerVisible = true;
    }

    private bool _isBannerVisible;
    public bool IsBannerVisible
    {
        get => _isBannerVisible;
        private set { if (_isBannerVisible != value) { _isBannerVisible = value; OnPropertyChanged(); } }
    }

    private string _bannerTitle = "";
    public string BannerTitle
    {
        get => _bannerTitle;
        private set { if (_bannerTitle != value) { _bannerTitle = value; OnPropertyChanged(); } }
    }

    private string _bannerBody = "";
    public string BannerBody
    {
        get => _bannerBody;
        private set { if (_bannerBody != value) { _bannerBody = value; OnPropertyChanged(); } }
    }

    private AlertBannerSeverity _bannerSeverity = AlertBannerSeverity.Warning;
    public AlertBannerSeverity BannerSeverity
    {
        get => _bannerSeverity;
        private set { if (_bannerSeverity != value) { _bannerSeverity = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
