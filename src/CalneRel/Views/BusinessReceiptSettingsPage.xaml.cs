/*
 * Loads the business's receipt header details, fiscal unit name, footer text, coupon font, paper
 * width and logo into a form, and mirrors them in a live receipt preview. It also holds a separate
 * coupon-email delivery form. OnActivatedAsync fills everything once per page instance inside
 * RunBusyAsync, with _initializing set so change handlers ignore the programmatic writes, then
 * marks the page clean and loads the mail form. Business-field edits pass through OnFieldChanged
 * into validation, preview and save-button state. Mail edits pass through MarkMailDirty, which
 * stays silent while _mailInitializing is set.
 */
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

public partial class BusinessReceiptSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private Company? _company;
    /// <summary>
    /// Set after the first successful load; later activations return at once, so reopening the page
    /// does not overwrite edits still in the form.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while loaded values are written into the entries, so OnFieldChanged and OnFontChanged
    /// do not count those writes as user edits.
    /// </summary>
    private bool _initializing;
    private byte[]? _pendingLogo;
    private bool _removeLogo;
    /// <summary>
    /// Starts at 58 mm and falls back to 58 whenever the stored setting cannot be read or parsed.
    /// </summary>
    private int _paperWidthMm = 58;
    private readonly Services.Email.CouponEmailSettingsStore? _mailSettings;
    private readonly Services.Email.ICouponEmailTransport? _mailTransport;

    /// <summary>
    /// The stored font is selected only if it appears in this list; any other value shows as
    /// Consolas.
    /// </summary>
    private static readonly string[] _fontOptions =
        { "Consolas", "Courier New", "DejaVu Sans Mono", "Liberation Mono", "Monospace" };

    /// <summary>
    /// Order must match the picker items set in LoadMailSettingsAsync, because a picker index is
    /// used directly as an index into this array; for example, index 1 is Outlook.
    /// </summary>
    private static readonly Core.Email.SmtpProvider[] _mailProviders =
    {
        Core.Email.SmtpProvider.Gmail,
        Core.Email.SmtpProvider.Outlook,
        Core.Email.SmtpProvider.Other,
    };

    /// <summary>
    /// The mail services are optional; when they are null, mail loading, saving and testing all
    /// return early, and the business form still works.
    /// </summary>
    public BusinessReceiptSettingsPage(IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        Services.Email.CouponEmailSettingsStore? mailSettings = null,
        Services.Email.ICouponEmailTransport? mailTransport = null)
        : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _mailSettings = mailSettings;
        _mailTransport = mailTransport;
        BindingContext = this;
    }

    /// <summary>
    /// Plays the same role as _initializing for the mail form: while the stored settings are
    /// written into radios, entries and the picker, no handler marks the form dirty.
    /// </summary>
    private bool _mailInitializing;

    // ----------------------------------------------------- coupon delivery

    private async Task LoadMailSettingsAsync()
    {
        if (_mailSettings is null) return;

        _mailInitializing = true;
        try
        {
            // Items are assigned only on the first load, and their order mirrors _mailProviders.
            if (MailProviderPicker.ItemsSource is null)
                MailProviderPicker.ItemsSource = new[]
                {
                    "Gmail",
                    "Outlook / Microsoft",
                    CalneRel.Resources.Strings.AppResources.CouponEmailProviderOther,
                };

            var settings = await _mailSettings.LoadAsync();
            MethodOffRadio.IsChecked = settings.Method == Core.Email.CouponEmailMethod.Disabled;
            MethodSmtpRadio.IsChecked = settings.Method == Core.Email.CouponEmailMethod.Smtp;
            MethodDeviceRadio.IsChecked = settings.Method == Core.Email.CouponEmailMethod.DeviceMailApp;
            MailHostEntry.Text = settings.Host;
            MailPortEntry.Text = settings.Port.ToString();
            MailFromEntry.Text = settings.FromAddress;
            MailFromNameEntry.Text = settings.FromDisplayName;
            MailUsernameEntry.Text = settings.Username;
            MailAllowUnencryptedSwitch.IsToggled = settings.AllowUnencrypted;
            // IndexOf gives -1 for a provider missing from _mailProviders, which leaves the picker
            // with no selection.
            MailProviderPicker.SelectedIndex =
                System.Array.IndexOf(_mailProviders, settings.Provider);
            // The stored password is never shown; an empty box means keep the saved password,
            // because save only stores a password when the box has text.
            MailPasswordEntry.Text = string.Empty;

            MailStatusLabel.Text = settings.IsUsable ? string.Empty
                : CalneRel.Resources.Strings.AppResources.CouponEmailNotSetYet;
        }
        finally
        {
            _mailInitializing = false;
        }

        // Runs after the flag is cleared, so the panel and hint reflect the loaded values; the
        // save button is disabled last, so a switch change forced by ApplyPasswordHint cannot
        // leave it enabled.
        ApplyMailMethodVisibility();
        ApplyPasswordHint();
        MailSaveButton.IsEnabled = false;
    }

    /// <summary>
    /// If several radios read as checked, SMTP wins, then the device mail app; with none checked
    /// the method is Disabled.
    /// </summary>
    private Core.Email.CouponEmailMethod SelectedMailMethod =>
        MethodSmtpRadio.IsChecked ? Core.Email.CouponEmailMethod.Smtp
        : MethodDeviceRadio.IsChecked ? Core.Email.CouponEmailMethod.DeviceMailApp
        : Core.Email.CouponEmailMethod.Disabled;

    private void ApplyMailMethodVisibility()
    {
        var smtp = SelectedMailMethod == Core.Email.CouponEmailMethod.Smtp;
        MailServerPanel.IsVisible = smtp;
        MailTestButton.IsVisible = smtp;
    }

    /// <summary>
    /// Detects the provider from the host text, not from the picker, so a typed host that matches a
    /// known provider gets that provider's rules. When the preset requires encryption, the
    /// unencrypted switch is disabled, forced off and its row dimmed to 0.45 opacity.
    /// </summary>
    private void ApplyPasswordHint()
    {
        var preset = Core.Email.SmtpProviderPreset.For(
            Core.Email.SmtpProviderPreset.Detect(MailHostEntry.Text));

        MailPasswordHintLabel.Text = preset.RequiresAppPassword
            ? CalneRel.Resources.Strings.AppResources.CouponEmailAppPasswordHint
            : CalneRel.Resources.Strings.AppResources.CouponEmailNormalPasswordHint;

        MailAllowUnencryptedSwitch.IsEnabled = !preset.RequiresEncryption;
        if (preset.RequiresEncryption && MailAllowUnencryptedSwitch.IsToggled)
            MailAllowUnencryptedSwitch.IsToggled = false;

        MailUnencryptedRow.Opacity = preset.RequiresEncryption ? 0.45 : 1.0;
    }

    private void OnMailMethodChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_mailInitializing) return;
        ApplyMailMethodVisibility();
        MarkMailDirty();
    }

    /// <summary>
    /// A preset with a host overwrites the host and port fields; a preset whose Host is empty
    /// leaves what the user typed.
    /// </summary>
    private void OnMailProviderChanged(object? sender, System.EventArgs e)
    {
        if (_mailInitializing) return;

        var i = MailProviderPicker.SelectedIndex;
        // Guards the -1 index of an empty selection and any index beyond the provider list.
        if (i < 0 || i >= _mailProviders.Length) return;

        var preset = Core.Email.SmtpProviderPreset.For(_mailProviders[i]);
        if (!string.IsNullOrEmpty(preset.Host))
        {
            MailHostEntry.Text = preset.Host;
            MailPortEntry.Text = preset.Port.ToString();
        }
        ApplyPasswordHint();
        MarkMailDirty();
    }

    private void OnMailHostChanged(object? sender, TextChangedEventArgs e)
    {
        if (_mailInitializing) return;
        ApplyPasswordHint();
        MarkMailDirty();
    }

    private void OnMailPasswordToggled(object? sender, System.EventArgs e)
        => MailPasswordEntry.IsPassword = !MailPasswordEntry.IsPassword;

    private void OnMailFieldChanged(object? sender, TextChangedEventArgs e) => MarkMailDirty();
    private void OnMailToggled(object? sender, ToggledEventArgs e) => MarkMailDirty();

    /// <summary>
    /// The guard is repeated here because the one-line field and toggle handlers have no guard of
    /// their own.
    /// </summary>
    private void MarkMailDirty()
    {
        if (_mailInitializing) return;
        MailSaveButton.IsEnabled = true;
        MailStatusLabel.Text = CalneRel.Resources.Strings.AppResources.CouponEmailUnsavedMsg;
    }

    private Core.Email.CouponEmailSettings ReadMailForm()
    {
        // A port that fails to parse or is zero or negative becomes 587; for example, "abc" parses
        // to 0 and gives 587. Larger values pass through unchanged for Validate to judge.
        _ = int.TryParse((MailPortEntry.Text ?? "").Trim(), out var port);
        return new Core.Email.CouponEmailSettings(
            SelectedMailMethod,
            (MailHostEntry.Text ?? "").Trim(),
            port <= 0 ? 587 : port,
            MailAllowUnencryptedSwitch.IsToggled ? Core.Email.SmtpSecurity.None
                : Core.Email.SmtpSecurity.StartTls,
            (MailUsernameEntry.Text ?? "").Trim(),
            (MailFromEntry.Text ?? "").Trim(),
            (MailFromNameEntry.Text ?? "").Trim(),
            MailAllowUnencryptedSwitch.IsToggled);
    }

    /// <summary>
    /// Turns a validation refusal into the status text. HostMissing and PortOutOfRange show the
    /// field's own label to point at the field. None and any unlisted refusal give an empty string.
    /// </summary>
    private static string DescribeMailRefusal(Core.Email.CouponEmailSettings.Refusal refusal) =>
        refusal switch
        {
            Core.Email.CouponEmailSettings.Refusal.HostMissing
                => CalneRel.Resources.Strings.AppResources.CouponEmailHostLabel,
            Core.Email.CouponEmailSettings.Refusal.PortOutOfRange
                => CalneRel.Resources.Strings.AppResources.CouponEmailPortLabel,
            Core.Email.CouponEmailSettings.Refusal.FromAddressUnusable
                => CalneRel.Resources.Strings.AppResources.CouponEmailAddressUnusableMsg,
            Core.Email.CouponEmailSettings.Refusal.UnencryptedNotAccepted
                => CalneRel.Resources.Strings.AppResources.CouponEmailUnencryptedMsg,
            Core.Email.CouponEmailSettings.Refusal.ImplicitTlsNotSupported
                => CalneRel.Resources.Strings.AppResources.CouponEmailImplicitTlsMsg,
            Core.Email.CouponEmailSettings.Refusal.ProviderRequiresEncryption
                => CalneRel.Resources.Strings.AppResources.CouponEmailProviderNeedsEncryptionMsg,
            _ => string.Empty,
        };

    private async void OnMailSaveClicked(object? sender, System.EventArgs e)
    {
        if (_mailSettings is null) return;

        var settings = ReadMailForm();
        // Only SMTP settings are validated before saving; Disabled and DeviceMailApp save whatever
        // the server fields hold.
        if (settings.Method == Core.Email.CouponEmailMethod.Smtp)
        {
            var refusal = settings.Validate();
            if (refusal != Core.Email.CouponEmailSettings.Refusal.None)
            {
                MailStatusLabel.Text = DescribeMailRefusal(refusal);
                return;
            }
        }

        try
        {
            // Settings are written before the password. If SaveAsync throws, no password is stored
            // and the exception message goes to the status label. The password box is cleared only
            // after a successful store.
            await _mailSettings.SaveAsync(settings);
            if (!string.IsNullOrEmpty(MailPasswordEntry.Text))
            {
                await _mailSettings.SetPasswordAsync(MailPasswordEntry.Text);
                MailPasswordEntry.Text = string.Empty;
            }
            MailSaveButton.IsEnabled = false;
            // Hides the "tested but not saved" hint once the tested values are saved.
            MailTestOnlyHint.IsVisible = false;
            MailStatusLabel.Text = string.Format(
                CalneRel.Resources.Strings.AppResources.SavedAtTimeFormat, System.DateTime.Now);
        }
        catch (System.Exception ex)
        {
            MailStatusLabel.Text = ex.Message;
        }
    }

    private async void OnMailTestClicked(object? sender, System.EventArgs e)
    {
        if (_mailSettings is null || _mailTransport is null) return;

        var settings = ReadMailForm();
        // Test always validates, whatever method is selected, because sending needs a usable
        // server configuration.
        var refusal = settings.Validate();
        if (refusal != Core.Email.CouponEmailSettings.Refusal.None)
        {
            MailStatusLabel.Text = DescribeMailRefusal(refusal);
            return;
        }

        // Disabled while the send runs so it cannot be started twice; the finally block turns it
        // back on after success or failure.
        MailTestButton.IsEnabled = false;
        try
        {
            // Prefer the password in the box (it may not be saved yet).
            var password = string.IsNullOrEmpty(MailPasswordEntry.Text)
                ? await _mailSettings.GetPasswordAsync()
                : MailPasswordEntry.Text;

            // The test message uses the sender address, the settings title and intro strings, and
            // empty values for the remaining fields, with an empty byte array.
            var message = new Services.Email.CouponEmailMessage(
                settings.FromAddress,
                CalneRel.Resources.Strings.AppResources.CouponEmailSettingsTitle,
                CalneRel.Resources.Strings.AppResources.CouponEmailSettingsIntro,
                "", System.Array.Empty<byte>(), "", null);

            var result = await _mailTransport.SendAsync(settings, password, message,
                System.Threading.CancellationToken.None);

            // Shown only when delivery worked while the form still has unsaved changes, meaning
            // the working settings exist only in the form.
            MailTestOnlyHint.IsVisible = result.Delivered && MailSaveButton.IsEnabled;

            MailStatusLabel.Text = result.Delivered
                ? CalneRel.Resources.Strings.AppResources.CouponEmailTestOkMsg
                : string.Format(
                    CalneRel.Resources.Strings.AppResources.CouponEmailTestFailedFormat,
                    Core.Email.CouponEmailPolicy.ScrubErrorForStorage(result.Error,
                        settings.FromAddress));
        }
        catch (System.Exception ex)
        {
            MailStatusLabel.Text = string.Format(
                CalneRel.Resources.Strings.AppResources.CouponEmailTestFailedFormat, ex.Message);
        }
        finally
        {
            MailTestButton.IsEnabled = true;
        }
    }

    public override async Task OnActivatedAsync()
    {
        if (_loaded) return;

        await RunBusyAsync(async () =>
        {
            // With no current user the lambda returns before _loaded is set, so the next
            // activation tries the load again.
            var user = await RequireCurrentUserAsync(true);
            if (user is null) return;

            _initializing = true;
            _company = await _databaseService.GetCompanyAsync();
            // A stored value equal to one of these literals is shown as an empty field; City and
            // Phone are copied as stored.
            CompanyNameEntry.Text = _company?.Name == "My Company" ? "" : _company?.Name ?? "";
            TaxIdEntry.Text = _company?.TaxId == "000000000" ? "" : _company?.TaxId ?? "";
            AddressEntry.Text = _company?.Address == "123 Main Street" ? "" : _company?.Address ?? "";
            CityEntry.Text = _company?.City ?? "";
            PhoneEntry.Text = _company?.Phone ?? "";

            // The three reads start together and are awaited with WhenAll, so the later .Result
            // reads do not block.
            var unitNameTask = _preferencesService.GetAsync(
                "fiscal_unit_name", "");
            var footerTask = _databaseService.GetSettingAsync(
                "receipt.free_text");
            var fontTask = _preferencesService.GetAsync(
                "coupon_font_family", "Consolas");
            await Task.WhenAll(unitNameTask, footerTask, fontTask);

            UnitNameEntry.Text = unitNameTask.Result;
            FooterEditor.Text = footerTask.Result ?? "";
            // A blank preference, or a font not in _fontOptions, selects Consolas.
            var font = string.IsNullOrWhiteSpace(fontTask.Result) ? "Consolas" : fontTask.Result;
            CouponFontPicker.SelectedItem = _fontOptions.Contains(font)
                ? font
                : "Consolas";

            // Any exception from reading or parsing the paper-width setting falls back to 58 mm.
            try
            {
                _paperWidthMm = Services.PaperWidth.ParseMm(
                    await _databaseService.GetSettingAsync("printer.paper_width"));
            }
            catch
            {
                _paperWidthMm = 58;
            }

            LoadStoredLogo();

            // MarkClean runs after loading and before UpdateSaveState, so the loaded values do not
            // count as edits and the save button starts disabled.
            _initializing = false;
            _loaded = true;
            MarkClean();
            UpdatePreview();
            await LoadMailSettingsAsync();
            UpdateSaveState();
        });
    }

    private void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        MarkDirty();
        Validate();
        UpdatePreview();
        UpdateSaveState();
    }

    /// <summary>
    /// The font does not appear in the preview, so a font change only marks the page dirty and
    /// refreshes the save state.
    /// </summary>
    private void OnFontChanged(object? sender, System.EventArgs e)
    {
        if (_initializing) return;
        MarkDirty();
        UpdateSaveState();
    }

    /// <summary>
    /// The VAT check is called first in the return expression, so its labels refresh even when the
    /// name is missing; the result is true only if both checks pass.
    /// </summary>
    private bool Validate()
    {
        var hasName = !string.IsNullOrWhiteSpace(CompanyNameEntry.Text);
        CompanyNameError.Text = hasName ? "" : AppResources.BusinessCompanyNameRequired;
        CompanyNameError.IsVisible = !hasName;

        return ValidateVatNumber() && hasName;
    }

    /// <summary>Only a number that cannot belong to the document is refused —
    /// blank and unregistered both produce the same declared-nothing coupon.</summary>
    private bool ValidateVatNumber()
    {
        var entered = TaxIdEntry.Text?.Trim() ?? "";
        var declared = Core.Fiscal.Document.VatNumberPolicy.IsDeclared(entered);

        if (!declared)
        {
            TaxIdError.IsVisible = false;
            TaxIdHint.Text = AppResources.VatStateNotRegistered;
            TaxIdHint.IsVisible = true;
            return true;
        }

        var wellFormed = Core.Fiscal.Document.VatNumberPolicy.HasRequiredShape(entered);
        if (wellFormed)
        {
            TaxIdError.IsVisible = false;
            TaxIdHint.Text = AppResources.VatStateRegistered;
            TaxIdHint.IsVisible = true;
            return true;
        }

        TaxIdHint.IsVisible = false;
        TaxIdError.Text = AppResources.FiscalConfigVatMalformed;
        TaxIdError.IsVisible = true;
        return false;
    }

    /// <summary>
    /// On a clean page the name error is hidden but the VAT hint is still refreshed. On a dirty
    /// page, Save is enabled only when the page is not busy and Validate passes.
    /// </summary>
    private void UpdateSaveState()
    {
        // Saved data gets no error review: the form aids
        // entry, it does not second-guess a finished file.
        if (!IsDirty)
        {
            CompanyNameError.IsVisible = false;
            ValidateVatNumber();
            SaveButton.IsEnabled = false;
            return;
        }
        SaveButton.IsEnabled = !IsPageBusy && Validate();
    }

    protected override void OnBusyStateChanged()
    {
        // SaveButton is null until InitializeComponent has run, so busy changes raised before then
        // are skipped.
        if (SaveButton is not null) UpdateSaveState();
    }

    private void UpdatePreview()
    {
        // A blank name shows the field label as the preview text; otherwise the trimmed name is
        // uppercased with invariant rules.
        PreviewCompanyName.Text = string.IsNullOrWhiteSpace(CompanyNameEntry.Text)
            ? AppResources.CompanyNameLabel
            : CompanyNameEntry.Text.Trim().ToUpperInvariant();

        SetPreviewLine(PreviewUnitName, string.IsNullOrWhiteSpace(UnitNameEntry.Text)
            ? ""
            : string.Format(AppResources.BusinessUnitPreviewFormat, UnitNameEntry.Text.Trim()));

        // Only the non-blank parts are joined, so Address "A" with City "B" gives "A, B", while a
        // blank city gives just "A".
        var addressBits = new[] { AddressEntry.Text?.Trim(), CityEntry.Text?.Trim() };
        var address = string.Join(", ", addressBits.Where(s => !string.IsNullOrWhiteSpace(s)));
        SetPreviewLine(PreviewAddress, address);

        // Each optional line goes through SetPreviewLine, so an empty value hides its label rather
        // than leaving a blank row.
        SetPreviewLine(PreviewContact, string.IsNullOrWhiteSpace(PhoneEntry.Text)
            ? ""
            : "Tel: " + PhoneEntry.Text.Trim());
        SetPreviewLine(PreviewNui, string.IsNullOrWhiteSpace(TaxIdEntry.Text)
            ? ""
            : string.Format(AppResources.BusinessVatPreviewFormat, TaxIdEntry.Text.Trim()));

        // Footer text is trimmed, and the footer is hidden when nothing but whitespace remains.
        PreviewFooter.Text = FooterEditor.Text?.Trim() ?? "";
        PreviewFooter.IsVisible = !string.IsNullOrWhiteSpace(PreviewFooter.Text);
    }

    private static void SetPreviewLine(Label label, string text)
    {
        label.Text = text;
        label.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private void LoadStoredLogo()
    {
        // A null result means no logo is stored; SetLogoImages receives it as-is, and the status
        // text says which case applies.
        var bytes = Services.CouponBranding.TryReadBusinessLogo();
        SetLogoImages(bytes);
        LogoStatusLabel.Text = bytes is null
            ? AppResources.BusinessNoLogoSet
            : AppResources.BusinessLogoSaved;
    }

}
