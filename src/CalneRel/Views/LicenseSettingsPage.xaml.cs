/*
 * Shows the state of the stored license and the fiscal-device binding, and lets the user import or
 * remove a license token. Activation needs a current user before RefreshAsync runs. RefreshAsync
 * fetches both statuses and then rebuilds each card in turn: the status pill and reason, scope
 * rows, module chips, device policy rows, the binding card, and the remove button. Tokens come
 * from the editor, which is typed into or filled from a picked file, or from a QR scan, and all of
 * them go through ImportTokenAsync. ImportTokenAsync reports the outcome in the message label and
 * then refreshes. Colors are read from application resources by key, with fixed fallbacks.
 */
using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Resources.Strings;
using CalneRel.Services.Licensing;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

/// <summary>
/// Sekcija Podešavanja / Licenca. Prikazuje stanje licence, verifikovan scope,
/// module, politiku uređaja i vezu fiskalnog uređaja; omogućava uvoz licence
/// iz teksta, fajla ili QR koda i njeno uklanjanje.
/// </summary>
public partial class LicenseSettingsPage : SettingsSection
{
    private readonly ILicenseService _license;
    private readonly IFiscalDeviceBindingService _binding;

    public LicenseSettingsPage(
        IAuthenticationService authService,
        ILicenseService license,
        IFiscalDeviceBindingService binding) : base(authService)
    {
        InitializeComponent();
        _license = license;
        _binding = binding;
        // Makes the page its own binding source, so XAML bindings resolve against its members.
        BindingContext = this;
    }

    public override async Task OnActivatedAsync()
    {
        // The refresh runs inside RunBusyAsync and only when RequireCurrentUserAsync returns a
        // user; with null the handler returns and the cards keep whatever they last showed.
        await RunBusyAsync(async () =>
        {
            var user = await RequireCurrentUserAsync(true);
            if (user is null) return;
            await RefreshAsync();
        });
    }

    private async Task RefreshAsync()
    {
        // Both statuses are awaited before any control is touched, so every card is rebuilt from
        // the same snapshot.
        var status  = await _license.GetStatusAsync();
        var binding = await SafeBindingAsync();
        ApplyStatus(status);
        ApplyScope(status);
        ApplyModules(status);
        ApplyDevicePolicy(status);
        ApplyBinding(binding);
        // Remove is offered whenever a token is stored, whatever its validity state.
        RemoveButton.IsVisible = status.HasToken;
    }

    /// <summary>Greška servisa za vezu ne ruši stranicu — tada se prikazuje
    /// da veza nije primenljiva, ostatak stranice radi i dalje.</summary>
    private async Task<DeviceBindingStatus?> SafeBindingAsync()
    {
        // The bare catch maps every exception type to null, which ApplyBinding treats exactly like
        // a binding that is not applicable.
        try { return await _binding.GetStatusAsync(); }
        catch { return null; }
    }

    private void ApplyStatus(LicenseUiStatus s)
    {
        // A verified license whose scope blocks issuance overrides the state-based branches: the
        // pill keeps the state's label through StateLabel but uses error colors, and the reason
        // becomes the full scope text.
        if (s.HasVerifiedLicense && s.ScopeBlocksIssuance)
        {
            SetPill(StateLabel(s.State), "ErrorContainer", "OnErrorContainer");
            SetReason(LicenseScopeText.Full(s.Scope));
        }
        else switch (s.State)
        {
            case LicenseState.Active:
                // Kad se poslovni scope ne poklapa, prikazuje se upozorenje.
                if (s.BusinessScopeMatches)
                {
                    SetPill(AppResources.LicStatusActive, "TertiaryContainer", "OnTertiaryContainer");
                    SetReason(null);
                }
                else
                {
                    SetPill(AppResources.LicStatusActive, "SurfaceVariant", "WarningColor");
                    SetReason(AppResources.LicMsgScopeWarn);
                }
                break;
            case LicenseState.ExpiringSoon:
                SetPill(AppResources.LicStatusExpiringSoon, "SurfaceVariant", "WarningColor");
                // DaysUntil rounds up, so 2.1 days left shows as 3, while a missing payload or a
                // past date shows 0.
                SetReason(string.Format(AppResources.LicBannerExpiringFormat, DaysUntil(s)));
                break;
            case LicenseState.NotYetValid:
                SetPill(AppResources.LicStatusNotYetValid, "SurfaceVariant", "WarningColor");
                SetReason(AppResources.LicBannerNotYetValid);
                break;
            case LicenseState.Expired:
                // Expired is split on the grace flag: within grace it is a warning with the grace
                // end date, otherwise an error.
                if (s.ExpiredInGrace)
                {
                    SetPill(AppResources.LicStatusGrace, "SurfaceVariant", "WarningColor");
                    SetReason(string.Format(AppResources.LicBannerGraceBodyFormat, GraceEndLocal(s)));
                }
                else
                {
                    SetPill(AppResources.LicStatusExpired, "ErrorContainer", "OnErrorContainer");
                    SetReason(AppResources.LicBannerExpiredBody);
                }
                break;
            case LicenseState.Missing:
                SetPill(AppResources.LicStatusMissing, "SurfaceVariant", "OnSurfaceVariant");
                SetReason(AppResources.LicBannerMissing);
                break;
            // Any state value not listed above falls to the invalid label in error colors.
            default:
                SetPill(AppResources.LicStatusInvalid, "ErrorContainer", "OnErrorContainer");
                SetReason(AppResources.LicBannerInvalid);
                break;
        }

        var p = s.Payload;
        // Without a payload only the validity dates are hidden; the pill and reason set above
        // still stand.
        if (p is null)
        {
            ValidityGrid.IsVisible = false;
            return;
        }
        ValidityGrid.IsVisible = true;
        ValidFromValue.Text  = ToLocalDate(p.ValidFrom);
        ValidUntilValue.Text = ToLocalDate(p.ValidUntil);
    }

    /// <summary>
    /// Missing, Active and any unlisted value fall through to the Active label.
    /// </summary>
    private static string StateLabel(LicenseState st) => st switch
    {
        LicenseState.ExpiringSoon => AppResources.LicStatusExpiringSoon,
        LicenseState.NotYetValid  => AppResources.LicStatusNotYetValid,
        LicenseState.Expired      => AppResources.LicStatusExpired,
        _                         => AppResources.LicStatusActive,
    };

    private void SetPill(string text, string bgKey, string fgKey)
    {
        // A resource key that is not found falls back to a gray background and black text.
        StatusPill.BackgroundColor = C(bgKey, Colors.Gray);
        StatusPillLabel.Text = text;
        StatusPillLabel.TextColor = C(fgKey, Colors.Black);
    }

    private void SetReason(string? text)
    {
        // Null becomes an empty string and the label collapses when there is no text, so
        // SetReason(null) clears the label and hides it.
        StatusReasonLabel.Text = text ?? "";
        StatusReasonLabel.IsVisible = !string.IsNullOrEmpty(text);
    }

    private void ApplyScope(LicenseUiStatus s)
    {
        // Rows are cleared on every call so that repeated refreshes don't stack duplicates;
        // because AddRow skips blank values, absent fields leave no row.
        ScopeRows.Children.Clear();
        var p = s.Payload;
        if (p is null) { ScopeCard.IsVisible = false; return; }
        ScopeCard.IsVisible = true;

        AddRow(ScopeRows, AppResources.LicFieldCustomer, p.CustomerName);
        AddRow(ScopeRows, AppResources.LicFieldNui, p.BusinessNui);
        AddRow(ScopeRows, AppResources.LicFieldUnit, p.FiscalUnit);
        AddRow(ScopeRows, AppResources.LicFieldBranch, p.BranchId);
        AddRow(ScopeRows, AppResources.LicFieldPos, p.PosId);
        AddRow(ScopeRows, AppResources.LicFieldLicenseId, p.LicenseId);
        AddRow(ScopeRows, AppResources.LicFieldIssuer, p.Issuer);
    }

    private void ApplyModules(LicenseUiStatus s)
    {
        ModulesContainer.Children.Clear();
        var modules = s.Payload?.Modules;
        // The card hides for a null or empty list, but a list holding only blank entries keeps it
        // visible with no chips.
        if (modules is null || modules.Count == 0) { ModulesCard.IsVisible = false; return; }
        ModulesCard.IsVisible = true;
        foreach (var module in modules)
        {
            // Blank entries are skipped and the rest are trimmed for display.
            if (string.IsNullOrWhiteSpace(module)) continue;
            ModulesContainer.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(11, 5),
                Stroke = Colors.Transparent,
                BackgroundColor = C("SurfaceVariant", Colors.Gray),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 13 },
                Content = new Label
                {
                    Text = module.Trim(),
                    FontSize = 12,
                    TextColor = C("OnSurface", Colors.Black)
                }
            });
        }
    }

    private void ApplyDevicePolicy(LicenseUiStatus s)
    {
        DevicePolicyRows.Children.Clear();
        var dp = s.Payload?.DevicePolicy;
        if (dp is null) { DevicePolicyCard.IsVisible = false; return; }
        DevicePolicyCard.IsVisible = true;

        AddRow(DevicePolicyRows, AppResources.LicFieldMode, dp.Mode);
        AddRow(DevicePolicyRows, AppResources.LicFieldMaxDevices,
            dp.MaxDevices > 0 ? dp.MaxDevices.ToString() : "");
        AddRow(DevicePolicyRows, AppResources.LicFieldRequiresBinding, YesNo(dp.RequiresFiscalDeviceBinding));
        AddRow(DevicePolicyRows, AppResources.LicFieldNotes, dp.Notes);
    }

    /// <summary>Status veze fiskalnog uređaja, prikazan odvojeno od podataka
    /// licence.</summary>
    private void ApplyBinding(DeviceBindingStatus? b)
    {
        BindingRows.Children.Clear();
        // Kartica veze je uvek vidljiva.
        DeviceBindingCard.IsVisible = true;
        // A failed lookup (null) and a non-applicable status look the same: only the status label
        // is set, and the rows stay cleared.
        if (b is null || !b.Applicable)
        {
            BindingStatusLabel.Text = AppResources.LicDevBindNotApplicable;
            BindingStatusLabel.TextColor = C("OnSurfaceVariant", Colors.Gray);
            return;
        }

        string key, fg;
        // Outside production the test-environment text is shown whatever the decision is; in
        // production each decision gets its own text and color, and unlisted values also show the
        // test-environment text.
        if (!b.IsProduction) { key = AppResources.LicDevBindTestEnv; fg = "OnSurfaceVariant"; }
        else switch (b.Decision)
        {
            case DeviceBindingDecision.Allow:
                key = AppResources.LicDevBindBoundThis; fg = "Tertiary"; break;
            case DeviceBindingDecision.BindOnFirstUse:
                key = AppResources.LicDevBindFirstUse; fg = "WarningColor"; break;
            case DeviceBindingDecision.Block:
                key = AppResources.LicDevBindOtherDevice; fg = "Error"; break;
            default:
                key = AppResources.LicDevBindTestEnv; fg = "OnSurfaceVariant"; break;
        }
        BindingStatusLabel.Text = key;
        BindingStatusLabel.TextColor = C(fg, Colors.Gray);

        // The service supplies these serials already masked, and AddRow omits any that are blank.
        AddRow(BindingRows, AppResources.LicDevBindBoundDevice, b.BoundSerialMasked);
        AddRow(BindingRows, AppResources.LicDevBindThisDevice, b.CurrentSerialMasked);
        // The timestamp is converted to local time and formatted day-first to the minute; when it
        // is null, the row is left out.
        if (b.EstablishedAtUtc is { } est)
            AddRow(BindingRows, AppResources.LicDevBindEstablished, est.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
    }

    /// <summary>
    /// Exceptions are caught here because an async void handler has no caller that could observe
    /// them; the file contents only fill the editor, and the import waits for the apply button.
    /// </summary>
    private async void OnPickFileClicked(object? sender, EventArgs e)
    {
        try
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = AppResources.LicImportPickFile
            });
            // A null pick result ends the handler and leaves the editor unchanged.
            if (result is null) return;
            await using var stream = await result.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var content = (await reader.ReadToEndAsync()).Trim();
            ImportEditor.Text = content;
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, isError: true);
        }
    }

    private async void OnApplyClicked(object? sender, EventArgs e)
    {
        // Null text and whitespace-only text are both rejected before any service call is made.
        var token = ImportEditor.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowMessage(AppResources.LicMsgEmpty, isError: true);
            return;
        }
        await ImportTokenAsync(token);
    }

    /// <summary>Uvozi token i prikazuje ishod; scope koji blokira izdavanje
    /// prijavljuje se kao greška.</summary>
    private async Task ImportTokenAsync(string token)
    {
        await RunBusyAsync(async () =>
        {
            var result = await _license.ImportAsync(token);
            // On success the editor is cleared; when the token is not stored, the text stays so it
            // can be corrected.
            if (result.Stored)
            {
                ImportEditor.Text = "";
                // Licenca je sačuvana i kad scope blokira izdavanje; tada se
                // prikazuje razlog.
                if (result.Status.ScopeBlocksIssuance)
                    ShowMessage(LicenseScopeText.Full(result.Status.Scope), isError: true);
                else
                    ShowMessage(AppResources.LicMsgImported, isError: false);
            }
            else ShowMessage(AppResources.LicMsgImportFailed, isError: true);
            // The page refreshes after both outcomes, so the cards always reflect what the service
            // now holds.
            await RefreshAsync();
        });
    }

    /// <summary>Skeniranje QR licence kamerom. Kod koji nije licenca ili je
    /// nečitljiv ne pokreće uvoz.</summary>
    private async void OnScanQrClicked(object? sender, EventArgs e)
    {
        LicenseScanResult result;
        LicenseQrResult qr;
        try
        {
            var scan = new LicenseScanPage();
            await Navigation.PushModalAsync(scan);
            // Errors while pushing the scan page or awaiting its result are shown, and they end
            // the handler before any decoding.
            result = await scan.Result;
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, isError: true);
            return;
        }

        if (result.PermissionDenied)
        {
            ShowMessage(AppResources.LicQrCameraDenied, isError: true);
            return;
        }
        // An empty or whitespace QR text ends the handler without a message.
        if (string.IsNullOrWhiteSpace(result.QrText)) return;

        // Only a compact token goes on to import, and it passes the decoded envelope JSON, or an
        // empty string when that is null; every other kind only shows an error message.
        qr = LicenseQrCodec.Decode(result.QrText);
        switch (qr.Kind)
        {
            case LicenseQrKind.CompactToken:
                await ImportTokenAsync(qr.EnvelopeJson ?? "");
                break;
            case LicenseQrKind.OnlineActivationV2:
                ShowMessage(AppResources.LicQrOnlineV2, isError: true);
                break;
            case LicenseQrKind.Malformed:
                ShowMessage(AppResources.LicQrMalformed, isError: true);
                break;
            default:
                ShowMessage(AppResources.LicQrNotLicense, isError: true);
                break;
        }
    }

    /// <summary>Uklanja uvezeni token nakon potvrde.</summary>
    private async void OnRemoveClicked(object? sender, EventArgs e)
    {
        // The dialog reuses the remove caption as the title, as the question with a question mark
        // added, and as the confirm button.
        var confirmed = await DisplayAlertAsync(
            AppResources.LicImportRemove,
            AppResources.LicImportRemove + "?",
            AppResources.LicImportRemove, AppResources.Cancel);
        if (!confirmed) return;
        await RunBusyAsync(async () =>
        {
            // The editor and the message are updated before RefreshAsync, so the remove button's
            // visibility follows the new status.
            await _license.RemoveAsync();
            ImportEditor.Text = "";
            ShowMessage(AppResources.LicMsgRemoved, isError: false);
            await RefreshAsync();
        });
    }

    private void ShowMessage(string text, bool isError)
    {
        ImportMessageLabel.Text = text;
        // Errors use the "Error" color and success messages use "Tertiary"; both fall back to
        // gray.
        ImportMessageLabel.TextColor = C(isError ? "Error" : "Tertiary", Colors.Gray);
        ImportMessageLabel.IsVisible = true;
    }

    /* ====== pomoćnici ====== */

    private void AddRow(Layout container, string caption, string? value)
    {
        // A null, empty or whitespace value skips the row entirely, so callers can pass optional
        // fields directly.
        if (string.IsNullOrWhiteSpace(value)) return;
        var grid = new Grid { ColumnSpacing = 10 };
        // The Auto column sizes to the caption, and the star column takes the remaining width,
        // where the value is right-aligned.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var label = new Label
        {
            Text = caption,
            FontSize = 12,
            TextColor = C("OnSurfaceVariant", Colors.Gray),
            VerticalOptions = LayoutOptions.Center
        };
        var val = new Label
        {
            Text = value,
            FontSize = 13,
            TextColor = C("OnSurface", Colors.Black),
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(val, 1);
        grid.Add(label);
        grid.Add(val);
        container.Children.Add(grid);
    }

    private static string YesNo(bool b) => b ? AppResources.LicYes : AppResources.LicNo;

    /// <summary>Preostali dani do isteka po payload-u, najmanje 0.</summary>
    private static int DaysUntil(LicenseUiStatus s)
    {
        if (s.Payload is null) return 0;
        // ValidUntil is normalized to UTC before the subtraction, and the day count is rounded up:
        // 0.2 days left counts as 1, while any past date clamps to 0.
        var days = (int)Math.Ceiling((ToUtc(s.Payload.ValidUntil) - DateTime.UtcNow).TotalDays);
        return days < 0 ? 0 : days;
    }

    /// <summary>
    /// A date of unspecified kind is read as UTC before it is converted to local, so the shown day
    /// can differ from the stored calendar date near midnight.
    /// </summary>
    private static string ToLocalDate(DateTime dt) =>
        ToUtc(dt).ToLocalTime().ToString("dd/MM/yyyy");

    /// <summary>
    /// Uses the explicit grace end when there is one; otherwise it uses ValidUntil, and without a
    /// payload it uses the current date.
    /// </summary>
    private static string GraceEndLocal(LicenseUiStatus s) =>
        (s.GraceEndsAtUtc ?? (s.Payload is null ? DateTime.UtcNow : ToUtc(s.Payload.ValidUntil))).ToLocalTime().ToString("dd/MM/yyyy");

    /// <summary>
    /// Unspecified is relabeled as UTC without shifting the clock value; Local values are
    /// converted, and UTC values are returned unchanged.
    /// </summary>
    private static DateTime ToUtc(DateTime dt) =>
        dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();

    /// <summary>
    /// Looks the key up in application-level resources only; a missing application, a missing key
    /// or a value that is not a Color yields the fallback.
    /// </summary>
    private static Color C(string key, Color fallback) =>
        Application.Current?.Resources is { } res &&
        res.TryGetValue(key, out var v) && v is Color c ? c : fallback;
}
