#pragma warning disable MVVMTK0045
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CalneRel.Models.Database;
using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

public partial class FiscalSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private readonly IFiscalCertificateService _certificateService;
    private readonly IAtkConnectivityDiagnostics _atkDiagnostics;
    private readonly IFiscalDeviceBindingService _deviceBinding;
    private bool _loaded;
    private bool _initializing;
    private bool _hasCertificate;
    private bool _requiresFiscalActivation;
    private string? _lastKnownVatNumber;

    public FiscalSettingsPage(
        IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        IFiscalCertificateService certificateService,
        IAtkConnectivityDiagnostics atkDiagnostics,
        IFiscalDeviceBindingService deviceBinding)
        : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _certificateService = certificateService;
        _atkDiagnostics = atkDiagnostics;
        _deviceBinding = deviceBinding;
        BindingContext = this;
    }

    private async void OnTestAtkClicked(object? sender, EventArgs e)
    {
        // Ignores clicks during another busy operation so two diagnostics or a save never overlap.
        if (IsPageBusy) return;
        DiagnosticsResultLabel.IsVisible = true;
        DiagnosticsResultLabel.Text = AppResources.DiagAtkTesting;
        DiagnosticsResultLabel.TextColor = GetColor("OnSurfaceVariant", Colors.Gray);

        await RunBusyAsync(async () =>
        {
            var result = await _atkDiagnostics.TestAsync();
            var (text, tokenKey) = result.Status switch
            {
                AtkConnectivityStatus.Reachable => (string.Format(AppResources.DiagAtkReachable, $"{result.Environment}, {result.Detail}"), "Tertiary"),
                AtkConnectivityStatus.DnsFailure => (AppResources.DiagAtkDnsFail, "Error"),
                AtkConnectivityStatus.TlsFailure => (AppResources.DiagAtkTlsFail, "Error"),
                AtkConnectivityStatus.Timeout => (AppResources.DiagAtkTimeout, "Error"),
                AtkConnectivityStatus.ConnectFailure => (AppResources.DiagAtkConnectFail, "Error"),
                _ => (string.Format(AppResources.DiagAtkError, result.Detail), "Error")
            };
            DiagnosticsResultLabel.Text = text;
            DiagnosticsResultLabel.TextColor = GetColor(tokenKey, Colors.Gray);
        });
    }

    private void OnOpenHelpUpdatesClicked(object? sender, EventArgs e)
    {
        // Navigation works only when hosted in a SettingsView; otherwise the click does nothing.
        if (HostPage is SettingsView hostPage)
            hostPage.GoToSection("HelpUpdatesSettingsPage");
    }

    public override async Task OnActivatedAsync()
    {
        // Loads once per page instance; later activations keep whatever the user has typed.
        if (_loaded) return;
        await RunBusyAsync(async () =>
        {
            // With no current user the load stops before _loaded is set, so the next activation
            // tries again.
            if (await RequireCurrentUserAsync(true) == null) return;
            // Suppresses OnFieldChanged while the entries are filled programmatically, so loading
            // does not mark the page dirty or re-render the identifier on every assignment.
            _initializing = true;

            // Indices into this array are positional and read below: slot 4 is a placeholder kept
            // so later slots stay aligned, and slot 9 carries the channel rather than a stored
            // preference. Inserting or removing an entry shifts every loaded[n] that follows.
            var loaded = await Task.WhenAll(
                _preferencesService.GetAsync("fiscal_business_id", ""),
                _preferencesService.GetAsync("fiscal_fiscalization_number", ""),
                _preferencesService.GetAsync("fiscal_branch_id", ""),
                _preferencesService.GetAsync("fiscal_pos_id", ""),
                Task.FromResult(string.Empty), // no longer persisted
                _preferencesService.GetAsync("telrador.code", ""),
                _preferencesService.GetAsync("telrador.developer_nuinf", ""),
                _preferencesService.GetAsync("erp_integration_operator", ""),
                _preferencesService.GetAsync("pos.api_token", ""),
                Task.FromResult(FiscalArtifactChannel.Current),
                // Persisted for backward compatibility; UnitNumberEntry is read-only
                // and always displays Business unit code.
                _preferencesService.GetAsync("fiscal_unit_number", ""));

            BusinessIdEntry.Text = loaded[0];
            FiscalizationNumberEntry.Text = loaded[1];
            BranchIdEntry.Text = loaded[2];
            PosIdEntry.Text = loaded[3];
            // Show only a presence indicator for the Application Id, never the value.
            ApplicationIdEntry.Text = AtkApplicationIdentity.IsDeclared ? "••••••" : string.Empty;
            TelradorCodeEntry.Text = loaded[5];
            DeveloperNuiEntry.Text = loaded[6];
            IntegrationOperatorEntry.Text = loaded[7];
            ApiTokenEntry.Text = loaded[8];

            SetEnvironmentPill(loaded[9]);
            // The unit number mirrors the branch id (slot 2), not the stored fiscal_unit_number in
            // slot 10, which is loaded but never displayed.
            UnitNumberEntry.Text = loaded[2];
            UnitNumberEntry.IsReadOnly = true;

            BusinessIdentityLabel.Text = await FiscalIdentityText.GetCompactAsync();
            await RefreshCertificateStatusAsync();
            await RefreshDeviceBindingAsync();
            await RefreshIssuanceConfigurationStatusAsync();
            _initializing = false;
            _loaded = true;
            // Marking clean only after all refreshes means the text set by
            // RenderIssuanceConfigurationStatus (including TelradorCodeEntry) counts as the baseline
            // rather than as an edit.
            MarkClean();
            UpdateSaveState();
        });
    }

    private async Task RefreshCertificateStatusAsync()
    {
        var status = await _certificateService.GetCertificateStatusAsync();
        _hasCertificate = status.HasCertificate;

        bool isOnboarded = await _certificateService.IsOnboardedAsync();
        _requiresFiscalActivation = !isOnboarded;

        if (!status.HasCertificate)
        {
            OnboardingButton.IsVisible = true;
            OnboardingButton.Text = AppResources.OnboardButton;
            CertificateStatusLabel.Text = AppResources.FiscalCertNotInstalledMsg;
            CertificateStatusLabel.TextColor = GetColor("Outline", Colors.Orange);
            CertificateExpiryLabel.Text = "";

            // Header + identity pills
            SetPill(HeaderPillDot, HeaderPillText, AppResources.CertStatusNone, "Outline");
            SetPill(CertPillDot, CertPillText, AppResources.CertStatusNone, "Outline");
            return;
        }

        // Onboarding takes precedence over expiry: an unactivated certificate shows the activation
        // message whatever its dates.
        if (_requiresFiscalActivation)
        {
            CertificateStatusLabel.Text = AppResources.FiscalActivationRequiredBody;
            CertificateStatusLabel.TextColor = GetColor("Error", Colors.OrangeRed);
            CertificateExpiryLabel.Text = "";
            SetPill(HeaderPillDot, HeaderPillText, AppResources.FiscalActivationRequiredTitle, "Error");
            SetPill(CertPillDot, CertPillText, AppResources.FiscalActivationRequiredTitle, "Error");
            OnboardingButton.Text = AppResources.FiscalActivationRequiredAction;
            OnboardingButton.IsVisible = true;
            return;
        }

        OnboardingButton.IsVisible = false;

        // Expiring within 30 days uses the same error colour as expired; only the text differs.
        var (infoText, colorToken) = status.IsExpired
            ? (AppResources.CertStatusExpiredMsg, "Error")
            : status.ExpiresWithin30Days
                ? (AppResources.FiscalCertExpiringSoonMsg, "Error")
                : (AppResources.FiscalCertActiveMsg, "Tertiary");

        CertificateStatusLabel.Text = infoText;
        CertificateStatusLabel.TextColor = GetColor(colorToken, Colors.Gray);
        CertificateExpiryLabel.Text = status.NotAfter.HasValue
            ? string.Format(AppResources.FiscalCertExpiryDetailFormat,
                status.NotAfter.Value, status.DaysUntilExpiry ?? 0)
            : "";

        // Header pill
        var pillText = status.IsExpired ? AppResources.CertStatusExpiredShort
            : status.ExpiresWithin30Days ? AppResources.CertStatusExpiringWord
            : AppResources.LicStatusActive;
        SetPill(CertPillDot, CertPillText, pillText, colorToken);
        // The header pill stays "connected" while expiring; only an expired certificate turns it
        // to error.
        SetPill(HeaderPillDot, HeaderPillText,
            status.IsExpired ? AppResources.CertStatusExpiredShort : AppResources.ConnectedWord,
            status.IsExpired ? "Error" : "Tertiary");
    }

    private async Task RefreshIssuanceConfigurationStatusAsync()
    {
        try
        {
            // A failed company lookup is ignored and the previous VAT number is kept, so status
            // still renders.
            var company = await _databaseService.GetCompanyAsync();
            _lastKnownVatNumber = company?.TaxId;
        }
        catch (Exception)
        {
        }

        RenderIssuanceConfigurationStatus(_lastKnownVatNumber);
    }

    /// <summary>
    /// The institutional fields exactly as the owner has edited them, cleaned but NOT
    /// defaulted. The device is the settings' own "Unit number" (read-only, mirrors
    /// Business unit code); a legacy Branch Id is only a last-resort fallback.
    /// </summary>
    private FiscalIdentityConfiguration IdentityConfiguration()
    {
        // The null-conditional on UnitNumberEntry tolerates a call before the named elements
        // exist; a blank unit falls back to the branch id.
        var unit = UnitNumberEntry?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(unit)) unit = BranchIdEntry.Text?.Trim() ?? "";
        return new FiscalIdentityConfiguration(unit, BusinessIdEntry.Text?.Trim(), PosIdEntry.Text?.Trim());
    }

    private void RenderIssuanceConfigurationStatus(string? vatNumber)
    {
        var (derivedTelrador, telradorProblem) = FiscalIssuanceConfigurationPolicy.ResolveTelradorIdentifier(IdentityConfiguration());
        TelradorCodeEntry.Text = derivedTelrador ?? "";

        TelradorCodeStatusLabel.Text = telradorProblem is null
            ? string.Format(AppResources.TelradorIdentifierComposedFormat, derivedTelrador)
            : AppResources.Get(telradorProblem.MessageKey);
        TelradorCodeStatusLabel.TextColor = GetColor(telradorProblem is null ? "Tertiary" : "Error", Colors.Gray);

        var vatState = VatRegistrationStatus.Of(vatNumber);
        VatStatusLabel.Text = AppResources.Get(VatRegistrationStatus.MessageKey(vatState));
        VatStatusLabel.TextColor = GetColor(vatState == VatRegistrationState.Malformed ? "Error" : "Tertiary", Colors.Gray);
    }

    private static void SetPill(Microsoft.Maui.Controls.Shapes.Ellipse dot, Microsoft.Maui.Controls.Label text, string label, string colorToken)
    {
        var color = GetColor(colorToken, Colors.Gray);
        dot.Fill = new SolidColorBrush(color);
        text.Text = label;
        text.TextColor = color;
    }

#if false // An older device-binding card on a status model that no longer exists (IsBound, HasSetting, Matches, DescribeBoundSource); FiscalSettingsPage.DeviceBinding.cs's RefreshDeviceBindingAsync renders the current DeviceBindingStatus.
    private async Task RefreshDeviceBindingStatusAsync()
    {
        var status = await _deviceBinding.GetStatusAsync();

        SetPill(DeviceBindingPillDot, DeviceBindingPillText,
            status.IsBound ? AppResources.FiscalBindingPillActive : AppResources.FiscalBindingPillUnbound,
            status.IsBound ? "Tertiary" : "Outline");

        // Without a binding setting the card is hidden, but the pill above is still updated to
        // unbound.
        DeviceBindingCard.IsVisible = status.HasSetting;
        if (!status.HasSetting) return;

        if (!status.IsBound)
        {
            DeviceBindingDetailLabel.Text = AppResources.FiscalBindingUnboundMsg;
            DeviceBindingDetailLabel.TextColor = GetColor("Outline", Colors.Orange);
            return;
        }

        // A null match result counts as a mismatch.
        bool matches = status.Matches == true;
        DeviceBindingDetailLabel.Text = FiscalDeviceBindingService.DescribeBoundSource(status)
            + (matches ? AppResources.FiscalBindingSourceMatchMsg : AppResources.FiscalBindingSourceMismatchMsg);
        DeviceBindingDetailLabel.TextColor = GetColor(matches ? "Tertiary" : "Error", Colors.Gray);
    }

#endif

    private void SetEnvironmentPill(string env)
    {
        // The environment pill is shown only where the deployment reveals the environment.
        EnvPill.IsVisible = FiscalArtifactChannel.RevealsEnvironment;
        if (!EnvPill.IsVisible) return;

        var isProd = FiscalEnvironment.IsProduction(env);
        var color = GetColor(isProd ? "Error" : "Secondary", isProd ? Colors.Red : Colors.SteelBlue);
        EnvPillText.Text = isProd ? AppResources.FiscalEnvProduction : AppResources.FiscalEnvTest;
        EnvPillText.TextColor = color;
    }

    private static Color GetColor(string key, Color fallback)
    {
        // Looks up a theme colour by resource key; missing keys or non-colour values use the
        // fallback.
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var value) && value is Color c)
            return c;
        return fallback;
    }

    private void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        // The read-only unit number mirrors the branch id, so keep it in step with edits.
        if (sender == BranchIdEntry) UnitNumberEntry.Text = BranchIdEntry.Text;
        MarkDirty();
        Validate();
        UpdateSaveState();
        // Only the identity fields feed the derived identifier, so other edits skip the re-render.
        if (sender == UnitNumberEntry || sender == BusinessIdEntry || sender == BranchIdEntry || sender == PosIdEntry)
            RenderIssuanceConfigurationStatus(_lastKnownVatNumber);
    }

    private bool Validate()
    {
        var businessTrim = BusinessIdEntry.Text?.Trim();
        // Business id must parse as a positive 64-bit integer; "0", negatives, blanks and values
        // past long.MaxValue are rejected.
        var businessOk = long.TryParse(businessTrim, out var parsedB) && parsedB > 0L;
        BusinessIdError.Text = businessOk ? "" : AppResources.FiscalBusinessIdInvalidMsg;
        BusinessIdError.IsVisible = !businessOk;

        return businessOk;
    }

    private void UpdateSaveState()
    {
        // A clean page hides a stale business id error and keeps Save disabled even if the loaded
        // value is invalid.
        if (!IsDirty)
        {
            BusinessIdError.IsVisible = false;
            SaveButton.IsEnabled = false;
            return;
        }
        SaveButton.IsEnabled = !IsPageBusy && Validate();
    }

    protected override void OnBusyStateChanged()
    {
        // Busy changes can fire before InitializeComponent has created SaveButton.
        if (SaveButton != null) UpdateSaveState();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // Validate is re-run because the button state can lag the entries; only the business id is
        // checked.
        if (!Validate() || CurrentUser == null) return;

        var businessId = BusinessIdEntry.Text.Trim();
        // Blank branch and register default to "1" for saving and for the identity check, but
        // IdentityConfiguration still reads the raw entries, so a blank branch can yield a
        // different derived identifier than the saved "1".
        var branchId = string.IsNullOrWhiteSpace(BranchIdEntry.Text) ? "1" : BranchIdEntry.Text.Trim();
        var posId = string.IsNullOrWhiteSpace(PosIdEntry.Text) ? "1" : PosIdEntry.Text.Trim();

        // The identity comparison runs only when a certificate is installed; without one there is
        // nothing to compare against and saving proceeds silently.
        if (_hasCertificate)
        {
            var check = await _certificateService.EvaluateConfiguredIdentityAsync(
                FiscalConfigIdentity.FromRaw(businessId, posId, branchId));
            if (!check.IsMatch)
            {
                var proceed = await DisplayAlertAsync(
                    AppResources.FiscalIdentityMismatchTitle,
                    AppResources.FiscalIdentityMismatchIntro + "\n\n" + check.Summary + "\n\n" + AppResources.FiscalIdentityMismatchOutro,
                    AppResources.SaveAnywayBtn,
                    AppResources.Cancel);
                // Cancelling here leaves the page dirty and nothing written.
                if (!proceed) return;
            }
        }

        await RunBusyAsync(async () =>
        {
            await _preferencesService.SetAsync("fiscal_business_id", businessId);
            await _preferencesService.SetAsync("fiscal_fiscalization_number", FiscalizationNumberEntry.Text?.Trim() ?? "");
            await _preferencesService.SetAsync("fiscal_branch_id", branchId);
            // The branch id is written under three keys so the unit number and business unit code
            // always equal it after a save.
            await _preferencesService.SetAsync("fiscal_unit_number", branchId);
            await _preferencesService.SetAsync("fiscal_business_unit_code", branchId);
            await _preferencesService.SetAsync("fiscal_pos_id", posId);
            // Resolved before MarkClean and the refresh, so the alert below reports the problem
            // for exactly the values just written.
            var (derivedTelrador, telradorProblem) = FiscalIssuanceConfigurationPolicy.ResolveTelradorIdentifier(IdentityConfiguration());
            // A problem leaves derivedTelrador null and stores an empty code; the save still completes
            // and the alert only informs.
            await _preferencesService.SetAsync("telrador.code", derivedTelrador ?? "");
            await _preferencesService.SetAsync("telrador.developer_nuinf", DeveloperNuiEntry.Text?.Trim() ?? "");
            await _preferencesService.SetAsync("erp_integration_operator", IntegrationOperatorEntry.Text?.Trim() ?? "");
            await _preferencesService.SetAsync("pos.api_token", ApiTokenEntry.Text?.Trim() ?? "");

            await _databaseService.LogActionAsync(
                "Settings",
                "FISCAL_CONFIG_SAVED",
                "fiscal_configuration",
                null,
                new
                {
                    BusinessId = businessId,
                    BranchId = branchId,
                    PosId = posId,
                    TelradorCode = derivedTelrador,
                    DeveloperNuiNf = DeveloperNuiEntry.Text?.Trim(),
                    IntegrationOperator = IntegrationOperatorEntry.Text?.Trim(),
                    Timestamp = DateTime.Now
                },
                CurrentUser.Id);

            MarkClean();
            SaveStatusLabel.Text = string.Format(AppResources.SavedAtTimeFormat, DateTime.Now);
            SaveStatusLabel.TextColor = Colors.Green;
            UpdateSaveState();
            BusinessIdentityLabel.Text = await FiscalIdentityText.GetCompactAsync();

            // Re-evaluate under the just-saved configuration.
            await RefreshIssuanceConfigurationStatusAsync();
            if (telradorProblem is not null)
                await DisplayAlertAsync(
                    AppResources.FiscalConfigBlocksIssuanceTitle,
                    AppResources.Get(telradorProblem.MessageKey),
                    AppResources.OkBtn);
        });
    }
}
