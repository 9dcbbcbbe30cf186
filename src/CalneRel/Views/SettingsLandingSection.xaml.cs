/*
 * Fills the settings landing screen with the signed-in user's profile and a set of status
 * indicators, and sends card taps to the detailed settings sections. On activation, LoadAsync
 * reads the current user, the fiscal certificate status and onboarding flag, two stored
 * preferences, network access and the license status, one after another. It turns each into a
 * colour token and a text, which SetStatus applies to a dot and a label. ApplyCert also decides
 * whether the warning banner shows and sets the certificate card's border. Colour tokens come from
 * the application resource dictionary and fall back to gray.
 */
using CalneRel.Core.Licensing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;

namespace CalneRel.Views;

public partial class SettingsLandingSection : SettingsSection
{
    private readonly IFiscalCertificateService _cert;
    private readonly IPreferencesService _prefs;
    private readonly ILicenseService _license;

    public SettingsLandingSection(
        IAuthenticationService authService,
        IFiscalCertificateService cert,
        IPreferencesService prefs,
        ILicenseService license)
        : base(authService)
    {
        InitializeComponent();
        _cert = cert;
        _prefs = prefs;
        _license = license;
    }

    public override async Task OnActivatedAsync()
    {
        // Any exception during loading is swallowed, so a failure partway leaves the fields
        // already set and keeps the rest at their previous values.
        try { await LoadAsync(); } catch { }
    }

    private async Task LoadAsync()
    {
        var user = await AuthService.GetCurrentUserAsync();
        // Uses the full name first, then the username, then a dash. A null user gives "—", and
        // MakeInitials turns that into "—", since it is one part of length 1.
        var displayName = !string.IsNullOrWhiteSpace(user?.FullName) ? user!.FullName! : (user?.Username ?? "—");
        ProfileName.Text = displayName;
        Initials.Text = MakeInitials(displayName);
        var isAdmin = RolePolicy.IsAdmin(user);
        // Admins always get the super-admin label whatever their Role string holds; other users
        // show their Role, or a generic user label when it is blank.
        RoleBadge.Text = isAdmin ? global::CalneRel.Resources.Strings.AppResources.LandingRoleSuperAdmin
            : string.IsNullOrWhiteSpace(user?.Role) ? global::CalneRel.Resources.Strings.AppResources.LandingRoleUser : user!.Role;
        UserHandle.Text = string.IsNullOrWhiteSpace(user?.Username) ? "" : "@" + user!.Username;

        var st = await _cert.GetCertificateStatusAsync();
        var onboarded = await _cert.IsOnboardedAsync();
        // Onboarding is passed separately because a present, unexpired certificate still raises
        // the blocking banner until onboarding is done.
        ApplyCert(st, onboarded);

        SetStatus(FiscalDot, FiscalStatus, onboarded ? "Tertiary" : "Outline",
            onboarded ? global::CalneRel.Resources.Strings.AppResources.LandingStatusFiscalActive : global::CalneRel.Resources.Strings.AppResources.LandingStatusNotConfigured);

        // An empty or whitespace-only stored value counts as no printer selected.
        var printer = await _prefs.GetAsync("selected_printer", "");
        var hasPrinter = !string.IsNullOrWhiteSpace(printer);
        SetStatus(PrinterDot, PrinterStatus, hasPrinter ? "Tertiary" : "Outline",
            hasPrinter ? global::CalneRel.Resources.Strings.AppResources.LandingStatusConfigured : global::CalneRel.Resources.Strings.AppResources.LandingStatusNotConfigured);

        var pos = await _prefs.GetAsync("fiscal_unit_name", "");
        var hasPos = !string.IsNullOrWhiteSpace(pos);
        // When set, the stored unit name itself becomes the status text; otherwise the main-unit
        // label shows in the Outline tone.
        SetStatus(PosDot, PosStatus, hasPos ? "Tertiary" : "Outline", hasPos ? pos : global::CalneRel.Resources.Strings.AppResources.LandingMainUnit);

        // Only full internet access counts as online; constrained or local-only access shows as
        // offline.
        var online = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        SetStatus(SyncDot, SyncStatus, online ? "Tertiary" : "Outline",
            online ? global::CalneRel.Resources.Strings.AppResources.LandingStatusOnline : global::CalneRel.Resources.Strings.AppResources.LandingStatusOffline);

        var (licenseColor, licenseText) = LicenseDisplay(await _license.GetStatusAsync());
        SetStatus(LicenseDot, LicenseStatusLbl, licenseColor, licenseText);
    }

    private static (string color, string text) LicenseDisplay(LicenseUiStatus s)
    {
        switch (s.State)
        {
            case LicenseState.Active:
                // An active license whose business scope does not match keeps the active text but
                // takes the warning colour.
                return s.BusinessScopeMatches
                    ? ("Tertiary", global::CalneRel.Resources.Strings.AppResources.LicStatusActive)
                    : ("WarningColor", global::CalneRel.Resources.Strings.AppResources.LicStatusActive);
            case LicenseState.ExpiringSoon:   return ("WarningColor", global::CalneRel.Resources.Strings.AppResources.LicStatusExpiringSoon);
            case LicenseState.NotYetValid:    return ("WarningColor", global::CalneRel.Resources.Strings.AppResources.LicStatusNotYetValid);
            case LicenseState.Expired:
                // An expired license in its grace period shows as a warning only when its scope
                // does not block issuance; otherwise it shows as an expired error.
                return (s.ExpiredInGrace && !s.ScopeBlocksIssuance)
                    ? ("WarningColor", global::CalneRel.Resources.Strings.AppResources.LicStatusGrace)
                    : ("Error", global::CalneRel.Resources.Strings.AppResources.LicStatusExpired);
            case LicenseState.Missing:        return ("Outline", global::CalneRel.Resources.Strings.AppResources.LicStatusMissing);
            // Any other state, including enum values not listed here, reads as invalid.
            default:                          return ("Error", global::CalneRel.Resources.Strings.AppResources.LicStatusInvalid);
        }
    }

    private void ApplyCert(CertificateStatus st, bool onboarded)
    {
        string text; string tone; bool blocking;
        // Checks run in priority order and the first match wins: no certificate, not onboarded,
        // expired, expiring within 30 days, then valid. An expired certificate that is not
        // onboarded therefore shows activation-required.
        if (!st.HasCertificate)
        {
            text = global::CalneRel.Resources.Strings.AppResources.CertStatusNone; tone = "Outline"; blocking = true;
            WarningTitle.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnNoneTitle;
            WarningBody.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnNoneBody;
        }
        else if (!onboarded)
        {
            text = global::CalneRel.Resources.Strings.AppResources.CertStatusActivationRequired; tone = "Error"; blocking = true;
            WarningTitle.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnActivationTitle;
            WarningBody.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnActivationBody;
        }
        else if (st.IsExpired)
        {
            text = global::CalneRel.Resources.Strings.AppResources.CertStatusExpiredShort; tone = "Error"; blocking = true;
            WarningTitle.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnExpiredTitle;
            WarningBody.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnExpiredBody;
        }
        else if (st.ExpiresWithin30Days)
        {
            // A missing day count is formatted as 0, for both the status text and the banner body.
            var d = st.DaysUntilExpiry ?? 0;
            text = string.Format(global::CalneRel.Resources.Strings.AppResources.CertStatusExpiresInDaysFormat, d);
            tone = "Error"; blocking = true;
            WarningTitle.Text = global::CalneRel.Resources.Strings.AppResources.CertWarnExpiringTitle;
            WarningBody.Text = string.Format(global::CalneRel.Resources.Strings.AppResources.CertWarnExpiringBodyFormat, d);
        }
        else
        {
            // Leaves the warning title and body untouched; the banner is hidden below, so any old
            // text stays out of sight.
            text = global::CalneRel.Resources.Strings.AppResources.CertStatusValid; tone = "Tertiary"; blocking = false;
        }

        SetStatus(CertDot, CertStatus, tone, text);
        WarningBanner.IsVisible = blocking;
        // Every blocking case outlines the card in the Error colour; the valid case uses
        // OutlineVariant.
        CertCard.Stroke = Get(blocking ? "Error" : "OutlineVariant", Colors.Gray);
    }

    private static string MakeInitials(string name)
    {
        // Only spaces split words. "Ana Maria Pop" gives "AP" from the first and last words, "jo"
        // gives "JO", "x" gives "X", and a name made only of spaces gives "?".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return (parts[0][0] + parts[^1][0].ToString()).ToUpperInvariant();
    }

    /// <summary>Dot + text using the shared semantic tokens.</summary>
    private void SetStatus(Microsoft.Maui.Controls.Shapes.Ellipse dot, Label label, string colorToken, string text)
    {
        // The dot fill and the label text share the same resolved colour.
        var c = Get(colorToken, Colors.Gray);
        dot.Fill = new SolidColorBrush(c);
        label.Text = text;
        label.TextColor = c;
    }

    private static Color Get(string key, Color fallback)
    {
        var d = Application.Current?.Resources;
        // Only a resource that is a Color is used; a missing key, a value of another type, or no
        // running application gives the fallback.
        return d != null && d.TryGetValue(key, out var o) && o is Color c ? c : fallback;
    }

    /// <summary>
    /// If the host page is not a SettingsView, the tap does nothing.
    /// </summary>
    private void Go(string route) => (HostPage as SettingsView)?.GoToSection(route);

    /// <summary>
    /// The renew button and the fiscal card both open the same fiscal section.
    /// </summary>
    private void OnRenewClicked(object sender, EventArgs e) => Go(nameof(FiscalSettingsPage));
    private void OnEditProfileClicked(object sender, EventArgs e) => Go(nameof(AccountSecuritySettingsPage));
    private void OnFiscalCardTapped(object sender, TappedEventArgs e) => Go(nameof(FiscalSettingsPage));
    private void OnDevicesCardTapped(object sender, TappedEventArgs e) => Go(nameof(DevicesSettingsPage));
    private void OnBusinessCardTapped(object sender, TappedEventArgs e) => Go(nameof(BusinessReceiptSettingsPage));
    private void OnSyncCardTapped(object sender, TappedEventArgs e) => Go(nameof(PreferencesDataSettingsPage));
    private void OnLicenseCardTapped(object sender, TappedEventArgs e) => Go(nameof(LicenseSettingsPage));
}
