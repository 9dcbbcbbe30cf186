/*
 * Fills a settings page with read-only diagnostics: app identity, business fiscal identity,
 * licence, certificate and device binding, the local HTTP connector, the printer, and update
 * state. Activation runs inside the busy wrapper, checks for a signed-in user, and then
 * RefreshAsync awaits each Populate method in turn. Each section catches its own exceptions, so
 * one failing source leaves the other sections filled. The licence status text returned by
 * PopulateLicenseAsync is reused in a one-line technical summary that is stored in _techInfoLine
 * after every section has run.
 */
using System.Globalization;
using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Core.Updates;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Backup;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;

namespace CalneRel.Views;

public partial class HelpUpdatesSettingsPage : SettingsSection
{
    /// <summary>
    /// Database setting key for the channel row, read through _db. It is separate from
    /// FiscalArtifactChannel.Current, which decides the environment label.
    /// </summary>
    private const string ChannelKey = "app.channel";
    private readonly IPreferencesService _preferences;
    private readonly IDatabaseService _db;
    private readonly ILicenseService _license;
    private readonly IFiscalCertificateService _certificate;
    private readonly IFiscalDeviceBindingService _deviceBinding;
    private readonly IUpdateCheckService _updateCheck;
    private readonly ISupportBundleService _supportBundle;
    private readonly IHttpServerService _http;
    private readonly ISalesAgentConsentService _salesAgent;
    private readonly IBluetoothPrinterService _bluetoothPrinter;
    private readonly IReleaseArtifactDownloader _artifacts;
    private readonly IUpdateReadinessProbe _readiness;
    private readonly IUpdateInstaller _installer;
    private readonly ReleaseUpdateOptions _updateOptions;
    private readonly IAlertService _alertService;
    private readonly IUpdateAuditRecorder _updateAudit;
    private readonly IUpdatePreparationService _preparation;
    private readonly IBackupWorkflow _backupWorkflow;
    private readonly ISupportBundleUploader _supportUpload;
    private readonly IOperatorContextStore _operatorContext;
    /// <summary>
    /// Optional dependency; the constructor defaults it to null so the page can be built without a
    /// support event log.
    /// </summary>
    private readonly ISupportEventLog? _supportEvents;

    private UpdateDecision? _decision;
    private CancellationTokenSource? _downloadCts;
    private const string Dash = "—";

    /// <summary>
    /// Holds only the bare app name until the first successful RefreshAsync replaces it with the
    /// full summary.
    /// </summary>
    private string _techInfoLine = "MimeNia";

    public HelpUpdatesSettingsPage(
        IAuthenticationService authService,
        IPreferencesService preferences,
        IDatabaseService db,
        ILicenseService license,
        IFiscalCertificateService certificate,
        IFiscalDeviceBindingService deviceBinding,
        IUpdateCheckService updateCheck,
        ISupportBundleService supportBundle,
        IHttpServerService http,
        ISalesAgentConsentService salesAgent,
        IBluetoothPrinterService bluetoothPrinter,
        IReleaseArtifactDownloader artifacts,
        IUpdateReadinessProbe readiness,
        IUpdateInstaller installer,
        ReleaseUpdateOptions updateOptions,
        IAlertService alertService,
        IUpdateAuditRecorder updateAudit,
        IUpdatePreparationService preparation,
        IBackupWorkflow backupWorkflow,
        ISupportBundleUploader supportUpload,
        IOperatorContextStore operatorContext,
        ISupportEventLog? supportEvents = null)
        : base(authService)
    {
        // The named controls are assigned later in this class, so the XAML has to be loaded before
        // anything touches them.
        InitializeComponent();
        _preferences = preferences;
        _db = db;
        _license = license;
        _certificate = certificate;
        _deviceBinding = deviceBinding;
        _updateCheck = updateCheck;
        _supportBundle = supportBundle;
        _http = http;
        _salesAgent = salesAgent;
        _bluetoothPrinter = bluetoothPrinter;
        _artifacts = artifacts;
        _readiness = readiness;
        _installer = installer;
        _updateOptions = updateOptions;
        _alertService = alertService;
        _updateAudit = updateAudit;
        _preparation = preparation;
        _backupWorkflow = backupWorkflow;
        _supportUpload = supportUpload;
        _operatorContext = operatorContext;
        _supportEvents = supportEvents;
        // Bindings in the XAML resolve against the page itself.
        BindingContext = this;
    }

    public override async Task OnActivatedAsync()
    {
        await RunBusyAsync(async () =>
        {
            // With no current user the refresh is skipped, so every row keeps whatever it showed
            // before.
            if (await RequireCurrentUserAsync(false) is null) return;
            await RefreshAsync();
        });
    }

    private async Task RefreshAsync()
    {
        // The trimmed POS id is used only for the summary line; the business section reads the
        // same preference again, untrimmed.
        string pos = SafeTrim(await _preferences.GetAsync("fiscal_pos_id", string.Empty));
        string channel = FiscalArtifactChannel.Current;
        // Yields an empty label when the channel hides its environment. That empty string drops
        // the environment segment from the summary, and the business section hides its row in the
        // same case.
        string envLabel = !FiscalArtifactChannel.RevealsEnvironment
            ? string.Empty
            : FiscalEnvironment.IsProduction(channel)
                ? AppResources.FiscalEnvProduction
                : AppResources.FiscalEnvTest;

        // Administration block is Admin-only.
        bool adminSection = CurrentUser is not null && RolePolicy.IsAdmin(CurrentUser);
        // A null CurrentUser also hides all three navigation buttons.
        OpenLicenseButton.IsVisible = adminSection;
        OpenFiscalButton.IsVisible = adminSection;
        OpenConnectorButton.IsVisible = adminSection;

        // The sections run one after another, not in parallel, so a slow source delays every
        // section after it.
        await PopulateAppIdentityAsync();
        await PopulateBusinessAsync(envLabel);
        string licStateText = await PopulateLicenseAsync();
        await PopulateCertificateAndBindingAsync();
        await PopulateConnectorAsync();
        await PopulatePrinterAsync();
        await PopulateUpdateAsync();

        // Produces one line such as "MimeNia 1.2 / Windows / POS 7 / License Active / Build
        // 42". A blank POS id becomes "?". The summary is only rebuilt after every section has
        // been populated, because it needs the licence text.
        _techInfoLine = $"MimeNia {AppVersionDisplay.Current()} / {PlatformName()} / "
            + $"POS {(string.IsNullOrWhiteSpace(pos) ? "?" : pos)} / "
            + (envLabel.Length == 0 ? "" : envLabel + " / ")
            + "License " + licStateText + " / Build " + InstalledBuildNumberText();
    }

    // ---------------- Sections ----------------

    private async Task PopulateAppIdentityAsync()
    {
        try
        {
            AppVersionValue.Text = AppVersionDisplay.Current();
            AppBuildValue.Text = InstalledBuildNumberText();
            AppPlatformValue.Text = PlatformName();
            AppOsValue.Text = SafeGet(() =>
                $"{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}".Trim());
            AppDeviceValue.Text = SafeGet(DeviceModel);

            // A null default means a missing setting and a blank one both show the unknown text.
            string channel = SafeTrim(await _db.GetSettingAsync(ChannelKey, null));
            AppChannelValue.Text = string.IsNullOrWhiteSpace(channel) ? AppResources.HuUnknown : channel;
        }
        catch (Exception)
        {
            // identity block is best-effort.
        }
    }

    private async Task PopulateBusinessAsync(string envLabel)
    {
        try
        {
            BizIdentityLabel.Text = await FiscalIdentityText.GetCompactAsync();
            BizNameValue.Text = OrNotConfigured(await _preferences.GetAsync("fiscal_business_name", string.Empty));
            BizNuiValue.Text = OrNotConfigured(await _preferences.GetAsync("fiscal_business_id", string.Empty));
            BizBranchValue.Text = OrNotConfigured(await _preferences.GetAsync("fiscal_branch_id", string.Empty));
            // Read raw here, unlike the trimmed copy in RefreshAsync, so the row shows the stored
            // value as it is.
            string pos = await _preferences.GetAsync("fiscal_pos_id", string.Empty);
            BizPosValue.Text = OrNotConfigured(pos);

            // Environment row is shown only when the channel reveals the environment.
            BizEnvKey.IsVisible = BizEnvValue.IsVisible = FiscalArtifactChannel.RevealsEnvironment;
            BizEnvValue.Text = envLabel;
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private async Task<string> PopulateLicenseAsync()
    {
        try
        {
            LicenseUiStatus ui = await _license.GetStatusAsync();
            var payload = ui.Payload;

            // An expired license still inside its grace window reads as "grace", unless its scope blocks issuance.
            bool inGrace = ui.State == LicenseState.Expired && ui.ExpiredInGrace && !ui.ScopeBlocksIssuance;

            // For example, an Expired state with ExpiredInGrace true shows the grace text in the
            // warning colour. If ScopeBlocksIssuance is also true, it falls through to the normal
            // Expired text.
            string stateText = inGrace ? AppResources.LicStatusGrace : LicenseStateText(ui.State);
            // Grace takes priority over IsWarning; a non-warning state gets Tertiary. Gray is used
            // when the resource key cannot be resolved.
            string colorKey = inGrace ? "WarningColor" : ui.IsWarning ? "Error" : "Tertiary";
            LicStatusValue.Text = stateText;
            LicStatusValue.TextColor = GetColor(colorKey, Microsoft.Maui.Graphics.Colors.Gray);

            LicValidUntilValue.Text = payload is null ? Dash : payload.ValidUntil.ToLocalTime().ToString("dd.MM.yyyy");
            if (payload is not null)
            {
                // Flooring the UTC difference rounds toward the past. ValidUntil 36 hours ahead
                // gives 1.5, so 1; 12 hours past expiry gives -0.5, so -1. Expired licences
                // therefore show negative days.
                int days = (int)Math.Floor((payload.ValidUntil.ToUniversalTime() - DateTime.UtcNow).TotalDays);
                LicDaysLeftValue.Text = days.ToString();
            }
            else
            {
                LicDaysLeftValue.Text = Dash;
            }

            LicKeyIdValue.Text = payload is not null && !string.IsNullOrWhiteSpace(payload.LicenseId) ? payload.LicenseId : Dash;
            LicScopeValue.Text = LicenseScope(payload);

            // The warning label is hidden whenever the scope text is null or empty.
            string scopeText = LicenseScopeText.Full(ui.Scope);
            LicScopeWarnLabel.Text = scopeText;
            LicScopeWarnLabel.IsVisible = !string.IsNullOrEmpty(scopeText);
            return stateText;
        }
        catch (Exception)
        {
            // Only the status and the scope warning are reset. Validity, days-left, key and scope
            // rows keep their previous values, and the summary gets the unknown text.
            LicStatusValue.Text = AppResources.HuUnknown;
            LicScopeWarnLabel.IsVisible = false;
            return AppResources.HuUnknown;
        }
    }

    private async Task PopulateCertificateAndBindingAsync()
    {
        try
        {
            CertificateStatus cert = await _certificate.GetCertificateStatusAsync();
            // A missing certificate is coloured Outline, falling back to orange, rather than as an
            // error.
            if (!cert.HasCertificate)
            {
                CertStatusValue.Text = AppResources.HuCertMissing;
                CertStatusValue.TextColor = GetColor("Outline", Microsoft.Maui.Graphics.Colors.Orange);
                CertExpiryValue.Text = Dash;
            }
            else
            {
                string certStatusText;
                string colorKey;
                // Expired is tested before the 30-day window, so an expired certificate never
                // reads as expiring; both use the Error colour.
                if (cert.IsExpired)
                {
                    certStatusText = AppResources.HuCertExpired;
                    colorKey = "Error";
                }
                else if (cert.ExpiresWithin30Days)
                {
                    certStatusText = AppResources.HuCertExpiring;
                    colorKey = "Error";
                }
                else
                {
                    certStatusText = AppResources.HuCertInstalled;
                    colorKey = "Tertiary";
                }
                CertStatusValue.Text = certStatusText;
                CertStatusValue.TextColor = GetColor(colorKey, Microsoft.Maui.Graphics.Colors.Gray);

                // Produces the expiry date, a middle dot, the day count and the lower-cased
                // days-left label. A null DaysUntilExpiry shows as 0; with no NotAfter the row is
                // a dash.
                CertExpiryValue.Text = cert.NotAfter is { } exp
                    ? $"{exp:dd.MM.yyyy} · {cert.DaysUntilExpiry.GetValueOrDefault()} {AppResources.HuFieldDaysLeft.ToLowerInvariant()}"
                    : Dash;
            }
        }
        catch (Exception)
        {
            // Only the status text is reset here; the expiry row keeps its earlier content.
            CertStatusValue.Text = AppResources.HuUnknown;
        }

        // A separate try block keeps the binding row filled even when the certificate lookup
        // throws.
        try
        {
            DeviceBindingStatus binding = await _deviceBinding.GetStatusAsync();
            // Not applicable shows a dash, a non-production environment shows the test text, and
            // only production maps the binding decision. Any decision outside the three named
            // values shows unknown.
            if (!binding.Applicable)
            {
                CertBindingValue.Text = Dash;
            }
            else if (!binding.IsProduction)
            {
                CertBindingValue.Text = AppResources.LicDevBindTestEnv;
            }
            else
            {
                CertBindingValue.Text = binding.Decision switch
                {
                    DeviceBindingDecision.Allow => AppResources.LicDevBindBoundThis,
                    DeviceBindingDecision.BindOnFirstUse => AppResources.LicDevBindFirstUse,
                    DeviceBindingDecision.Block => AppResources.LicDevBindOtherDevice,
                    _ => AppResources.HuUnknown,
                };
            }
        }
        catch (Exception)
        {
            CertBindingValue.Text = AppResources.HuUnknown;
        }
    }

    private async Task PopulateConnectorAsync()
    {
        try
        {
            // These values are read synchronously from the server service at refresh time and are
            // not updated while the page stays open.
            ConnHttpValue.Text = _http.IsRunning ? AppResources.HuRunning : AppResources.HuStopped;
            ConnEndpointValue.Text = OrNotConfigured(_http.LocalNetworkUrl);
            ConnLanValue.Text = _http.IsLanExposed ? AppResources.HuYes : AppResources.HuLoopbackOnly;

            // Only whether a token exists is displayed, never its value.
            string token = SafeTrim(await _preferences.GetAsync("pos.api_token", string.Empty));
            ConnTokenValue.Text = string.IsNullOrWhiteSpace(token) ? AppResources.HuNo : AppResources.HuYes;

            string filesRoot = SafeTrim(await _preferences.GetAsync("connector.files.root", string.Empty));
            // An empty connector root falls back to the receipt files path, so both the
            // drop-folder row and the counts use that folder.
            if (string.IsNullOrWhiteSpace(filesRoot))
            {
                filesRoot = SafeTrim(await _preferences.GetAsync("receipt_files_path", string.Empty));
            }

            ConnFileDropValue.Text = OrNotConfigured(filesRoot);
            ConnCountsValue.Text = FolderCounts(filesRoot);

            // A missing preference defaults to "0", and a blank stored value is also shown as "0".
            string legacyCount = SafeTrim(await _preferences.GetAsync("connector_legacy_v0_file_count", "0"));
            ConnLegacyValue.Text = string.IsNullOrWhiteSpace(legacyCount) ? "0" : legacyCount;

            // When sales-agent consent is unsupported, the two rows are left untouched rather than
            // being hidden or cleared here.
            if (_salesAgent.IsSupported)
            {
                // The approved package name is appended only when consent is enabled; otherwise
                // just the no text is shown.
                var consent = _salesAgent.Read();
                ConnSalesAgentKey.IsVisible = true;
                ConnSalesAgentValue.IsVisible = true;
                ConnSalesAgentValue.Text = consent.Enabled ? AppResources.HuYes + " · " + consent.ApprovedPackage : AppResources.HuNo;
            }
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private async Task PopulatePrinterAsync()
    {
        try
        {
            // On Windows the printer comes from the selected-printer preference; on other
            // platforms it is the stored Bluetooth address from the database.
            string port = OperatingSystem.IsWindows()
                ? SafeTrim(await _preferences.GetAsync("selected_printer", string.Empty))
                : SafeTrim(await _db.GetSettingAsync("bluetooth.printer_address", null));

            PrinterNameValue.Text = string.IsNullOrWhiteSpace(port) ? AppResources.HuPrinterNone : port;

            // The raw setting, possibly null, is passed to PaperWidth.ParseMm, and the result is
            // always shown in millimetres.
            int width = PaperWidth.ParseMm(await _db.GetSettingAsync("printer.paper_width", null));
            PrinterWidthValue.Text = $"{width} mm";
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    // ---------------- Helpers ----------------

    private static string InstalledBuildNumberText()
    {
        try
        {
            // Invariant culture keeps the digits unlocalised. A null build number, or any
            // exception from the reader, yields "?", which also appears in the summary line.
            return InstalledBuildReader.Current().BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "?";
        }
        catch
        {
            return "?";
        }
    }
}
