/*
 * Backs the connector settings page: it drives sales-channel ownership, shows the local HTTP
 * service and inbox health, and edits the token, LAN exposure, catalog policy cap and drop folder.
 * The five ownership handlers share one shape: once past the null-service check, they call the
 * `_salesChannel` service, show its errors and run `RefreshChannelModeAsync` in `finally`, so a
 * cancelled confirm also refreshes. `RefreshStatusAsync` loads stored values into the controls
 * while `_initializing` is set, so the change handlers don't mark the page dirty. `OnSaveClicked`
 * writes those values back, audits each changed value and restarts the HTTP listener.
 * `RefreshOverviewAsync` gathers metrics under a cancellation source that each new call replaces,
 * so an older run stops writing to the UI.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using CalneRel.Core;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using System.Security.Cryptography;
using MauiColors = Microsoft.Maui.Graphics.Colors;
using MauiStorage = Microsoft.Maui.Storage;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    /// <summary>
    /// Each preference falls back to an empty string when unset and is trimmed; only the channel is
    /// upper-cased, so the scope parts compare as entered apart from surrounding spaces.
    /// </summary>
    private async Task<(string Nui, string Branch, string PosId, string Channel)> GetLocalScopePartsAsync()
    {
        var nui = (await _prefs.GetAsync("fiscal_business_id", "")).Trim();
        var branch = (await _prefs.GetAsync("fiscal_branch_id", "")).Trim();
        var pos = (await _prefs.GetAsync("fiscal_pos_id", "")).Trim();
        var channel = FiscalArtifactChannel.Current.ToUpperInvariant();
        return (nui, branch, pos, channel);
    }

    private async Task<string> GetLocalScopeTextAsync()
    {
        var (nui, branch, pos, channel) = await GetLocalScopePartsAsync();
        // Produces text such as "NUI 123 · Branch 01 · POS 2 · MAIN", with the branch word taken
        // from resources; an unset part leaves an empty gap in the string.
        return $"NUI {nui} · {AppResources.ChannelBranch} {branch} · POS {pos} · {channel}";
    }

    private async void OnSelectInternalOwnerClicked(object sender, EventArgs e)
    {
        // Without a sales channel service the handler returns before the try, so no refresh
        // happens either.
        if (_salesChannel is null) return;
        try
        {
            // Returning here is still inside the try, so the `finally` refresh runs even when the
            // user cancels.
            if (!await DisplayAlertAsync(AppResources.ChannelModeTitle,
                    AppResources.ChannelSelectInternalConfirm,
                    AppResources.YesBtn, AppResources.Cancel)) return;

            var result = await _salesChannel.SelectInternalOwnerAsync(await ActorAsync());
            if (!result.Success)
                await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle,
                    DescribeErrors(result.Errors), AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
        }
        finally { await RefreshChannelModeAsync(); }
    }

    private async void OnDeactivateExternalClicked(object sender, EventArgs e)
    {
        if (_salesChannel is null) return;
        try
        {
            if (!await DisplayAlertAsync(AppResources.ChannelModeTitle,
                    AppResources.ChannelDeactivateConfirm,
                    AppResources.YesBtn, AppResources.Cancel)) return;

            // A cancelled prompt gives null, which becomes an empty reason, and deactivation still
            // goes ahead with it.
            var reason = await PromptAsync(AppResources.ChannelModeTitle,
                AppResources.ChannelReasonPrompt, "") ?? "";
            var result = await _salesChannel.DeactivateAsync(await ActorAsync(), reason);
            if (!result.Success)
                await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle,
                    DescribeErrors(result.Errors), AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
        }
        finally { await RefreshChannelModeAsync(); }
    }

    private async void OnEnterEmergencyClicked(object sender, EventArgs e)
    {
        if (_salesChannel is null) return;
        try
        {
            var reason = await PromptAsync(AppResources.ChannelEmergencyBtn,
                AppResources.ChannelEmergencyReasonPrompt, "");
            // Unlike deactivation, emergency mode needs a reason: a blank or cancelled prompt
            // aborts before the service is called, and the reason is trimmed before it is passed
            // on.
            if (string.IsNullOrWhiteSpace(reason)) return;

            var result = await _salesChannel.EnterEmergencyAsync(await ActorAsync(), reason.Trim());
            if (!result.Success)
                await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle,
                    DescribeErrors(result.Errors), AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
        }
        finally { await RefreshChannelModeAsync(); }
    }

    private async void OnResolveEmergencyClicked(object sender, EventArgs e)
    {
        if (_salesChannel is null) return;
        try
        {
            // The actor is resolved before the action sheet is shown, so it is fetched even when
            // the user then cancels.
            var actor = await ActorAsync();
            var choice = await ActionSheetAsync(AppResources.ChannelResolveEmergencyBtn,
                AppResources.ChannelResolveToExternal, AppResources.ChannelResolveToInternal);
            // A dismissed sheet can give null or the Cancel label; both end the handler with only
            // the `finally` refresh.
            if (string.IsNullOrWhiteSpace(choice) || choice == AppResources.Cancel) return;

            // Only the external label selects external; any other non-cancel choice resolves to
            // internal.
            var toExternal = choice == AppResources.ChannelResolveToExternal;
            var reason = await PromptAsync(AppResources.ChannelResolveEmergencyBtn,
                AppResources.ChannelReasonPrompt, "") ?? "";
            // The third argument is always false from this page.
            var result = await _salesChannel.ResolveEmergencyAsync(actor, toExternal,
                false, reason);
            if (!result.Success)
                await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle,
                    DescribeErrors(result.Errors), AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
        }
        finally { await RefreshChannelModeAsync(); }
    }

    private async void OnRevalidateClicked(object sender, EventArgs e)
    {
        if (_salesChannel is null) return;
        try
        {
            var result = await _salesChannel.RevalidateAfterRestoreAsync(await ActorAsync());
            if (!result.Success)
                await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle,
                    DescribeErrors(result.Errors), AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
        }
        finally { await RefreshChannelModeAsync(); }
    }

    /// <summary>
    /// Programmatic writes to the token entry, LAN switch and picker raise their change events;
    /// `_initializing` makes those handlers skip `MarkDirty`, and `finally` clears it even if a
    /// read throws.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        _initializing = true;
        try
        {
            var folder = await _prefs.GetAsync(FolderKey, "");
            var legacyFolder = await _prefs.GetAsync(LegacyFolderKey, "");
            FolderPathLabel.Text = string.IsNullOrWhiteSpace(folder) ? AppResources.ConnectorRootNotConfigured : folder;
            // The warning needs both folders set and equal by `PathsEqual`, so an empty legacy
            // folder never triggers it.
            var same = !string.IsNullOrWhiteSpace(folder) &&
                       !string.IsNullOrWhiteSpace(legacyFolder) &&
                       PathsEqual(folder, legacyFolder);
            SamePathWarningCard.IsVisible = same;
            SamePathWarning.Text = same ? AppResources.ConnectorSameFolderWarning : "";

            // On Android the folder card appears only once a folder is stored; until then the info
            // card takes its place.
            if (OperatingSystem.IsAndroid())
            {
                var hasFolder = !string.IsNullOrWhiteSpace(folder);
                FolderCard.IsVisible = hasFolder;
                FolderAndroidInfoCard.IsVisible = !hasFolder;
            }

            TokenEntry.Text = await _prefs.GetAsync(TokenKey, "");
            LanSwitch.IsToggled = await _prefs.GetAsync(ExposeKey, false);

            // The list is built once; its order must follow `CatalogPolicyTokens`, because both
            // `CapTokenToIndex` and the save path map picker indexes through that array.
            if (CatalogPolicyPicker.ItemsSource is null)
            {
                CatalogPolicyPicker.ItemsSource = new List<string>
                {
                    AppResources.ConnectorCatalogPolicyNone,
                    AppResources.ConnectorCatalogPolicyCreate,
                    AppResources.ConnectorCatalogPolicySync
                };
            }
            var cap = await _db.GetSettingAsync(CatalogMaxPolicyKey);
            CatalogPolicyPicker.SelectedIndex = CapTokenToIndex(cap);

            var running = _http.IsRunning;
            ApplyServicePill(running);
            var url = _http.LocalNetworkUrl ?? "";
            HttpUrlLabel.Text = string.IsNullOrWhiteSpace(url) ? "—" : url;
            var loopback = url.Contains("127.0.0.1") || url.Contains("localhost");
            // A running service that is bound only to loopback on Android gets its own label and
            // the explanatory note; every other case shows online or offline and hides the note.
            if (running && OperatingSystem.IsAndroid() && loopback)
            {
                HttpOnlineLabel.Text = AppResources.ConnectorLoopbackActive;
                HttpOnlineLabel.TextColor = Res("Tertiary", Colors.Gray);
                HttpLoopbackNote.IsVisible = true;
            }
            else
            {
                HttpOnlineLabel.Text = running ? AppResources.ConnectorHttpOnline : AppResources.ConnectorHttpOffline;
                HttpOnlineLabel.TextColor = Res(running ? "Tertiary" : "Error", Colors.Gray);
                HttpLoopbackNote.IsVisible = false;
            }

            // The sale endpoint is the network URL plus "/v1/sale"; the dash placeholder is what
            // `OnCopyUrlClicked` checks to skip copying.
            UrlLabel.Text = string.IsNullOrWhiteSpace(_http.LocalNetworkUrl)
                ? "—"
                : _http.LocalNetworkUrl + "/v1/sale";

            // A missing or non-numeric stored count parses as 0, so the warning text appears only
            // for a count above zero.
            var legacyTotal = long.TryParse(await _prefs.GetAsync(LegacyCountKey, "0"), out var c) ? c : 0;
            LegacyLabel.Text = legacyTotal > 0
                ? $"{AppResources.ConnectorLegacyUsage}: {legacyTotal} — {AppResources.ConnectorLegacyWarning}"
                : $"{AppResources.ConnectorLegacyUsage}: 0";

            RefreshSalesAgentCard();
            // Marks the page clean after loading, because the stored values now match the
            // controls.
            MarkClean();
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Colours come from application resources: gray is the fallback for the accent and transparent
    /// for the background, so a missing theme key never leaves a colour unset.
    /// </summary>
    private void ApplyServicePill(bool running)
    {
        var tone = Res(running ? "Tertiary" : "Outline", Colors.Gray);
        ServiceStatusText.Text = running ? AppResources.ConnectorServiceLocalActive : AppResources.ConnectorServiceLocalStopped;
        ServiceStatusDot.Fill = tone;
        ServiceStatusText.TextColor = tone;
        ServiceStatusPill.Stroke = tone;
        ServiceStatusPill.BackgroundColor = Res(running ? "TertiaryContainer" : "SurfaceContainerHigh", Colors.Transparent);
    }

    private async Task RefreshOverviewAsync()
    {
        // Cancelling the previous source signals any overview refresh still awaiting, and the new
        // source becomes the current one for later calls to cancel.
        _overviewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _overviewCts = cts;
        try
        {
            var running = _http.IsRunning;
            ApplyServicePill(running);
            OvServiceMetric.Text = running ? AppResources.ConnectorServiceRunning : AppResources.ConnectorServiceStopped;

            await RefreshOwnershipDisplayAsync();

            ConnectorOverviewMetrics metrics = default;
            var metricsRead = false;
            try
            {
                // The cancellation check after the await stops a superseded run from writing
                // metrics that a newer run may already have shown.
                var health = ConnectorHealth.Summarize(await _inbox.GetStateAggregatesAsync(cts.Token));
                if (cts.IsCancellationRequested) return;
                metrics = ConnectorOverviewMetrics.From(health);
                metricsRead = true;
                OvPendingMetric.Text = metrics.Pending.ToString();
                OvAttentionMetric.Text = metrics.NeedsAttention.ToString();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { OvPendingMetric.Text = "—"; OvAttentionMetric.Text = "—"; }

            // Starts at zero with `AtLeast` false, so a failed read still passes a defined value
            // to `Decide`.
            var quarantine = new BoundedCommandCount(0, false);
            var quarantineRead = false;
            try
            {
                var rootStr = await GetEffectiveRootAsync();
                // With no root folder configured the count is zero without touching the disk, and
                // it counts as a successful read.
                quarantine = string.IsNullOrWhiteSpace(rootStr)
                    ? new BoundedCommandCount(0, false)
                    : await ConnectorFolderCounter.CountCommandsAsync(rootStr, "quarantine", OverviewQuarantineCap, cts.Token);
                quarantineRead = true;
                if (cts.IsCancellationRequested) return;
                // When the counter stopped at the cap, `AtLeast` is set and the count gets a plus
                // sign, so a count of 50 is shown as "50+".
                OvQuarantineMetric.Text = quarantine.AtLeast ? $"{quarantine.Count}+" : quarantine.Count.ToString();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { OvQuarantineMetric.Text = "—"; }

            // Each banner is visible only for its own state, so at most one of the three shows.
            var state = ConnectorOverviewStatus.Decide(metricsRead, metrics, quarantineRead, quarantine);
            OvHealthyBanner.IsVisible = state == ConnectorTruthState.Healthy;
            OvActionBanner.IsVisible = state == ConnectorTruthState.HasProblems;
            OvUnavailableBanner.IsVisible = state == ConnectorTruthState.Unavailable;
            // The action text uses the same count formatting as the quarantine metric, so the
            // banner and the metric agree.
            if (state == ConnectorTruthState.HasProblems)
                OvActionText.Text = string.Format(AppResources.ConnectorOverviewAction,
                    metrics.NeedsAttention,
                    quarantine.AtLeast ? $"{quarantine.Count}+" : quarantine.Count.ToString());
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private async Task RefreshOwnershipDisplayAsync()
    {
        // Without a sales channel service the page presents internal mode, the local service
        // status and no stop button.
        if (_salesChannel is null)
        {
            OvModeTitle.Text = AppResources.ChannelModeInternal;
            OvModeDetail.Text = "";
            OvConnectionCaption.Text = AppResources.ConnectorLocalServiceStatus;
            OvLastConnection.Text = _http.IsRunning ? AppResources.ConnectorLocalServiceRunningDetail : AppResources.ConnectorLocalServiceStoppedDetail;
            HeaderOwnerLabel.Text = AppResources.ChannelModeInternal;
            OvStopBtn.IsVisible = false;
            return;
        }
        try
        {
            var st = await _salesChannel.GetStateAsync();
            // Unrecognised mode strings, including null, fall through to the undecided title.
            var title = st.Mode switch
            {
                "EXTERNAL_MANAGED" => string.Format(AppResources.ChannelModeExternal, st.SourceSystem, st.SourceInstanceId),
                "INTERNAL_EMERGENCY" => AppResources.ChannelModeEmergency,
                "INTERNAL" => AppResources.ChannelModeInternal,
                _ => AppResources.ChannelModeUndecided
            };
            OvModeTitle.Text = title;
            // The header mirrors the overview title so both show the same owner.
            HeaderOwnerLabel.Text = OvModeTitle.Text;
            // External mode shows its scope; other modes show the undecided prompt only when the
            // policy says an owner must be chosen, otherwise nothing.
            OvModeDetail.Text = st.Mode == "EXTERNAL_MANAGED"
                ? $"{st.ScopeNui} · {AppResources.ChannelBranch} {st.ScopeBranchId} · POS {st.ScopePosId} · {st.ScopeEnvironment}"
                : SalesChannelPolicy.RequiresOwnerSelection(st.Mode) ? AppResources.ChannelModeUndecidedPrompt : "";
            // An empty detail is hidden so it leaves no blank line.
            OvModeDetail.IsVisible = OvModeDetail.Text.Length > 0;

            // A recorded handshake is converted to local time and shown in the general short
            // date-time format; with none, a no-handshake text is used.
            var handshake = st.LastHandshakeAtUtc is { } hs
                ? $"{AppResources.ChannelLastHandshake} {hs.ToLocalTime():g}" : AppResources.ConnectorNoHandshake;
            var transport = string.IsNullOrWhiteSpace(st.Transport) ? "—" : st.Transport;
            var external = st.Mode == "EXTERNAL_MANAGED";
            OvConnectionCaption.Text = external ? AppResources.ConnectorExternalConnectionStatus : AppResources.ConnectorLocalServiceStatus;
            // External mode shows transport and handshake; otherwise the caption and text describe
            // the local HTTP service.
            OvLastConnection.Text = external ? transport + " · " + handshake
                : (_http.IsRunning ? AppResources.ConnectorLocalServiceRunningDetail : AppResources.ConnectorLocalServiceStoppedDetail);
            OvStopBtn.IsVisible = st.Mode == "EXTERNAL_MANAGED";
        }
        catch (Exception)
        {
            OvModeTitle.Text = AppResources.ChannelModeUnknown;
            HeaderOwnerLabel.Text = AppResources.ChannelModeUnknown;
            OvModeDetail.Text = AppResources.ConnectorOverviewUnavailable;
            OvModeDetail.IsVisible = true;
            OvStopBtn.IsVisible = false;
        }
    }

    private static Color Res(string key, Color fallback)
    {
        // The fallback is returned when there is no current application, the key is missing, or
        // the resource is not a `Color`.
        if (Application.Current?.Resources is { } resources &&
            resources.TryGetValue(key, out var value) &&
            value is Color color)
            return color;
        return fallback;
    }

    private async Task<string> GetEffectiveRootAsync()
    {
        // The effective root is just the stored folder preference, with an empty string when
        // unset.
        return await _prefs.GetAsync(FolderKey, "");
    }

    private static bool PathsEqual(string a, string b)
    {
        // Both paths are made absolute and lose any trailing separator before comparison,
        // case-insensitive only on Windows, so "C:\Drop\" and "c:\drop" match there. Any path that
        // `GetFullPath` rejects makes the result false.
        try { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal); }
        catch { return false; }
    }

    /// <summary>
    /// These three handlers ignore changes made while `RefreshStatusAsync` or the save path fills
    /// in the controls.
    /// </summary>
    private void OnTokenChanged(object sender, TextChangedEventArgs e) { if (!_initializing) MarkDirty(); }
    private void OnLanToggled(object sender, ToggledEventArgs e) { if (!_initializing) MarkDirty(); }
    private void OnCatalogPolicyChanged(object sender, EventArgs e) { if (!_initializing) MarkDirty(); }

    private static int CapTokenToIndex(string? cap)
    {
        // Null, blank or unknown tokens, after trimming and upper-casing, fall back to index 1,
        // the create-if-missing entry in the picker list.
        var t = (cap ?? string.Empty).Trim().ToUpperInvariant();
        var idx = Array.IndexOf(CatalogPolicyTokens, t);
        return idx < 0 ? 1 : idx;
    }

    private void OnToggleTokenVisibility(object sender, TappedEventArgs e)
    {
        TokenEntry.IsPassword = !TokenEntry.IsPassword;
        // The glyph follows the new password state, so the icon always matches whether the token
        // is masked.
        EyeGlyph.Text = TokenEntry.IsPassword ? "\uE8F4" : "\uE8F5";
    }

    private void OnGenerateTokenClicked(object sender, EventArgs e)
    {
        // 24 random bytes give exactly 32 Base64 characters with no padding. Replacing '+' and '/'
        // makes the token URL-safe.
        var bytes = RandomNumberGenerator.GetBytes(24);
        TokenEntry.Text = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        MarkDirty();
    }

    private async void OnCopyUrlClicked(object sender, EventArgs e)
    {
        var url = UrlLabel.Text;
        // Nothing is copied when no URL is shown, including the dash placeholder.
        if (string.IsNullOrWhiteSpace(url) || url == "—") return;
        await Clipboard.Default.SetTextAsync(url);
        await ToastAsync(AppResources.Copied);
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // Saving is limited to admins; a null user ends the handler before anything is written.
        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user is null) return;
        await RunBusyAsync(async () =>
        {
            var newToken = TokenEntry.Text?.Trim() ?? "";
            var newExpose = LanSwitch.IsToggled;
            // LAN exposure without a token is refused: the user is told, and the switch is turned
            // off under `_initializing` so that this reset doesn't mark the page dirty again.
            if (newExpose && string.IsNullOrWhiteSpace(newToken))
            {
                await DisplayAlertAsync(AppResources.ErrorWord, AppResources.ConnectorLanNeedsToken, AppResources.OkBtn);
                newExpose = false;
                _initializing = true;
                LanSwitch.IsToggled = false;
                _initializing = false;
            }

            // The old values are read before they are overwritten so the audit entries can record
            // what changed.
            var oldToken = await _prefs.GetAsync(TokenKey, "");
            var oldExpose = await _prefs.GetAsync(ExposeKey, false);

            await _prefs.SetAsync(TokenKey, newToken);
            await _prefs.SetAsync(ExposeKey, newExpose);

            var pickedIdx = CatalogPolicyPicker.SelectedIndex;
            // An out-of-range index, such as -1 when nothing is selected, saves CREATE_IF_MISSING.
            var newCap = pickedIdx >= 0 && pickedIdx < CatalogPolicyTokens.Length
                ? CatalogPolicyTokens[pickedIdx] : "CREATE_IF_MISSING";
            var oldCap = await _db.GetSettingAsync(CatalogMaxPolicyKey, "CREATE_IF_MISSING") ?? "CREATE_IF_MISSING";
            await _db.SetSettingAsync(CatalogMaxPolicyKey, newCap,
                "Admin cap on the strongest catalogPolicy an ERP may request");

            // Each audit entry is written only when its value changed. The token entry records
            // only whether a token existed before and after, never the token text. The cap
            // comparison ignores case.
            if (!string.Equals(oldToken, newToken, StringComparison.Ordinal))
                await AuditAsync(user.Id, "CONNECTOR_TOKEN_ROTATED", TokenKey, new { hadToken = !string.IsNullOrWhiteSpace(oldToken) }, new { hasToken = !string.IsNullOrWhiteSpace(newToken) });
            if (oldExpose != newExpose)
                await AuditAsync(user.Id, "CONNECTOR_LAN_EXPOSURE_CHANGED", ExposeKey, new { exposed = oldExpose }, new { exposed = newExpose });
            if (!string.Equals(oldCap, newCap, StringComparison.OrdinalIgnoreCase))
                await AuditAsync(user.Id, "CONNECTOR_CATALOG_MAX_POLICY_CHANGED", CatalogMaxPolicyKey, new { policy = oldCap }, new { policy = newCap });

            try
            {
                // The listener is restarted on port 8080 so the new token and exposure take
                // effect. A failure is swallowed, and the refresh below shows whether it is
                // running.
                await _http.StopAsync();
                await _http.StartAsync(8080);
            }
            catch { /* UI card reflects state. */ }

            await RefreshStatusAsync();
            await ToastAsync(AppResources.SavedWord);
        });
    }

    private async void OnChangeFolderClicked(object sender, EventArgs e)
    {
        // The platform check comes before the admin check, so unsupported devices get a toast
        // without a login prompt.
        if (!_folderPicker.IsSupported)
        {
            await ToastAsync(AppResources.ConnectorFolderPickUnsupported);
            return;
        }

        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user is null) return;

        var picked = await _folderPicker.PickFolderAsync();
        // Cancelling the picker gives a blank result and leaves the stored folder unchanged.
        if (string.IsNullOrWhiteSpace(picked)) return;

        var old = await _prefs.GetAsync(FolderKey, "");
        await _prefs.SetAsync(FolderKey, picked);
        await AuditAsync(user.Id, "CONNECTOR_FOLDER_CHANGED", FolderKey, new { folder = old }, new { folder = picked });

        try
        {
            // The file watcher is restarted with the legacy folder preference, and a failure here
            // does not undo the saved folder.
            var legacy = await _prefs.GetAsync(LegacyFolderKey, "");
            await _fileWatcher.StartWatchingAsync(legacy);
        }
        catch { /* Status card shows current choice. */ }

        await RefreshStatusAsync();
        await ToastAsync(AppResources.ConnectorFolderUpdated);
    }

    private void OnOpenQuarantineClicked(object sender, EventArgs e)
    {
        OpenSubfolder("quarantine");
    }

    private async void OpenSubfolder(string subfolder)
    {
        // A root path on the file-drop service takes precedence over the stored preference.
        var root = !string.IsNullOrWhiteSpace(_fileDrop.RootPath)
            ? _fileDrop.RootPath
            : await GetEffectiveRootAsync();
        if (string.IsNullOrWhiteSpace(root))
        {
            await ToastAsync(AppResources.ConnectorFolderNotSet);
            return;
        }
        var target = Path.Combine(root, subfolder);
        try
        {
            // Creating the subfolder first means the file manager opens an existing folder even
            // before anything has been quarantined.
            Directory.CreateDirectory(target);
            if (OperatingSystem.IsWindows())
            {
                // The path is quoted so the file manager receives folders with spaces as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = true });
            }
            else if (OperatingSystem.IsMacCatalyst())
            {
                System.Diagnostics.Process.Start("open", new[] { target });
            }
            else
            {
                // Platforms other than Windows and Mac Catalyst cannot open the folder, so the
                // user gets a notice instead.
                await ToastAsync(AppResources.ConnectorFolderOpenWindowsOnly);
            }
        }
        catch (Exception ex)
        {
            _ = ex;
            await ToastAsync(AppResources.ConnectorFolderOpenFailed);
        }
    }

    private async void OnTestConnectionClicked(object sender, EventArgs e)
    {
        if (await RequireCurrentUserAsync(adminOnly: true) is null) return;

        // Switches to the tab at index 1 before the diagnostics run, and the report populates the
        // diagnostics collection there.
        SelectTab(1);
        await RunBusyAsync(async () =>
        {
            var folder = await GetEffectiveRootAsync();
            var token = await _prefs.GetAsync(TokenKey, "");
            var input = new ConnectorDiagnosticsInput(
                folder, _http.IsRunning, HttpPort(), _http.IsLanExposed,
                !string.IsNullOrWhiteSpace(token));
            var report = await _diagnostics.RunAsync(input);

            // Earlier results are cleared so the list shows only this run's checks.
            Diagnostics.Clear();
            foreach (var c in report.Checks) Diagnostics.Add(ToRow(c));
            DiagnosticsCard.IsVisible = true;
        });
    }

    private void OnToggleAdvancedClicked(object sender, EventArgs e)
    {
        AdvancedPanel.IsVisible = !AdvancedPanel.IsVisible;
        AdvancedToggle.Text = AdvancedPanel.IsVisible ? AppResources.ConnectorHideAdvanced : AppResources.ConnectorShowAdvanced;
    }

    private async void OnOpenDocsClicked(object sender, EventArgs e)
    {
        if (HostPage is null) return;
        var folder = await GetEffectiveRootAsync();
        // Without a network URL the docs page gets the loopback address on port 8080, the same
        // port `OnSaveClicked` starts on.
        var url = string.IsNullOrWhiteSpace(_http.LocalNetworkUrl) ? "http://127.0.0.1:8080" : _http.LocalNetworkUrl;
        await HostPage.Navigation.PushModalAsync(new ConnectorDocsPage(folder, url));
    }

    private int HttpPort()
    {
        // A null or malformed URL makes the `Uri` constructor throw, and 8080 is returned instead.
        try { return new Uri(_http.LocalNetworkUrl).Port; }
        catch { return 8080; }
    }
}
