/*
 * Backs the diagnostics, problems and sales-agent parts of the connector settings page. Diagnostic
 * checks are turned into display rows with localized titles, hints and status colours. A problem's
 * health state can open the activity tab with a matching state filter. The sales-agent card and
 * its action button both read the current consent, treating a pending reauthorization as not
 * enabled. Each enable or revoke is confirmed, written to the audit log, redrawn on the card and
 * announced with a toast.
 */
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    /// <summary>
    /// Only Ok and Warn have their own label and colour; every other status shows as a failure.
    /// </summary>
    private static DiagRow ToRow(DiagnosticCheck c) => new()
    {
        Title = DiagTitle(c.Key),
        Detail = DiagDetail(c.Detail),
        StatusLabel = c.Status switch
        {
            DiagnosticStatus.Ok => "OK",
            DiagnosticStatus.Warn => AppResources.DiagWarn,
            _ => AppResources.DiagFail,
        },
        StatusColor = c.Status switch
        {
            DiagnosticStatus.Ok => Res("Tertiary", Colors.Green),
            DiagnosticStatus.Warn => Color.FromArgb("#FBBF24"),
            _ => Res("Error", Colors.Red),
        },
    };

    /// <summary>
    /// Unknown keys fall through as the raw key, so a new check still shows, only untranslated.
    /// </summary>
    private static string DiagTitle(string key) => key switch
    {
        "FOLDER" => AppResources.ConnectorFolderStatus,
        "ATOMIC" => AppResources.DiagTitleAtomic,
        "DISK" => AppResources.DiagTitleDisk,
        "DB" => AppResources.DiagTitleDb,
        "HTTP" => AppResources.ConnectorHttpStatus,
        "TOKEN" => AppResources.DiagTitleToken,
        "LAN" => AppResources.ConnectorLanExpose,
        _ => key,
    };

    /// <summary>
    /// Known detail codes become localized hints; any other detail text is shown unchanged.
    /// </summary>
    private static string DiagDetail(string detail) => detail switch
    {
        "not-configured" => AppResources.ConnectorFolderNotSet,
        "network-share" => AppResources.DiagHintNetworkShare,
        "not-set" => AppResources.DiagHintTokenNotSet,
        "lan-without-token" => AppResources.DiagHintLanNoToken,
        "not-running" => AppResources.DiagHintHttpNotRunning,
        _ => detail,
    };

    private void OnViewProblemInActivityClicked(object sender, EventArgs e)
    {
        // Clicks are ignored unless they come from a button whose CommandParameter is a
        // ConnectorHealthState.
        if ((sender as Button)?.CommandParameter is not ConnectorHealthState state)
        {
            return;
        }

        // Maps the health state to the activity list's state filter position; any other value
        // falls back to index 0.
        Activity.StateIndex = state switch
        {
            ConnectorHealthState.Accepted => 1,
            ConnectorHealthState.Processing => 2,
            ConnectorHealthState.Completed => 3,
            ConnectorHealthState.Offline => 4,
            ConnectorHealthState.ManualReview => 5,
            ConnectorHealthState.Rejected => 6,
            ConnectorHealthState.Failed => 7,
            _ => 0,
        };
        // Resets the operation filter to index 0 so that only the state filter narrows the list.
        Activity.OperationIndex = 0;
        // Set before switching tabs, so the tab switch finds the activity list already marked
        // loaded while the first page is requested below.
        _activityLoaded = true;
        SelectTabInternal(2);
        // The returned task is not awaited, so the handler returns while the page loads.
        Activity.LoadFirstPageAsync();
    }

    /// <summary>
    /// Resolves the root on every call before loading problems. A cancelled load is ignored and any
    /// other exception marks the problem list as failed, so nothing propagates to the caller.
    /// </summary>
    private async Task RefreshProblemsAsync()
    {
        try
        {
            var root = await GetEffectiveRootAsync();
            await Problems.LoadAsync(root);
        }
        catch (OperationCanceledException)
        {
            // Older scan cancelled by a new one — no state change.
        }
        catch (Exception)
        {
            Problems.MarkLoadFailed();
        }
    }

    /// <summary>
    /// Safe to await from an async void handler, because RefreshProblemsAsync catches every
    /// exception itself.
    /// </summary>
    private async void OnRefreshProblemsClicked(object sender, EventArgs e)
    {
        await RefreshProblemsAsync();
    }

    private void RefreshSalesAgentCard()
    {
        // Platforms without consent support hide the card entirely.
        if (!_salesAgentConsent.IsSupported)
        {
            SalesAgentCard.IsVisible = false;
            return;
        }

        SalesAgentCard.IsVisible = true;
        var consent = _salesAgentConsent.Read();
        var reauth = _salesAgentConsent.RequiresReauthorization;
        // A pending reauthorization overrides the stored flag: with Enabled true and reauth true,
        // enabled is false, the status reads reauth-required and the button offers Enable.
        var enabled = consent.Enabled && !reauth;

        Color color;
        if (reauth)
        {
            SalesAgentStatusLabel.Text = AppResources.SalesAgentStatusReauthRequired;
            color = Res("Error", Colors.OrangeRed);
        }
        else
        {
            SalesAgentStatusLabel.Text = enabled
                ? AppResources.SalesAgentStatusEnabled
                : AppResources.SalesAgentStatusDisabled;
            color = Res(enabled ? "Tertiary" : "Outline", Colors.Gray);
        }

        SalesAgentStatusDot.Fill = color;
        SalesAgentStatusLabel.TextColor = color;
        SalesAgentStatusPill.Stroke = color;

        SalesAgentApprovedAppLabel.Text = _salesAgentConsent.ApprovedPackage;
        // The timestamp row is shown only when consent is active and has a time; the label still
        // falls back to a dash otherwise.
        SalesAgentApprovedAtRow.IsVisible = enabled && consent.ApprovedAtUtc.HasValue;
        SalesAgentApprovedAtLabel.Text = consent.ApprovedAtUtc.HasValue
            ? consent.ApprovedAtUtc.Value.ToString("yyyy-MM-dd HH:mm") + " UTC"
            : "—";

        SalesAgentActionButton.Text = enabled
            ? AppResources.SalesAgentRevokeBtn
            : AppResources.SalesAgentEnableBtn;
    }

    private async void OnSalesAgentActionClicked(object sender, EventArgs e)
    {
        if (!_salesAgentConsent.IsSupported)
        {
            return;
        }

        // Only an admin user may change consent; a null result ends the action.
        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user == null)
        {
            return;
        }

        var consent = _salesAgentConsent.Read();
        var reauth = _salesAgentConsent.RequiresReauthorization;
        // Derived exactly as in RefreshSalesAgentCard, so the action taken matches the button text
        // the user saw.
        var isEnabled = consent.Enabled && !reauth;

        if (isEnabled)
        {
            if (!await DisplayAlertAsync(
                    AppResources.SalesAgentRevokeConfirmTitle,
                    AppResources.SalesAgentRevokeConfirmMsg,
                    AppResources.SalesAgentRevokeBtn,
                    AppResources.Cancel))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                // Consent is disabled first. The audit then records the package from the snapshot
                // read before the change as the old value.
                _salesAgentConsent.Disable();
                await AuditAsync(user.Id, "SALES_AGENT_CONSENT_REVOKED",
                    consent.ApprovedPackage,
                    oldValues: new { Enabled = true, consent.ApprovedPackage },
                    newValues: new { Enabled = false, ApprovedPackage = (string?)null });
                RefreshSalesAgentCard();
                await ToastAsync(AppResources.SalesAgentRevokedToast);
            });
        }
        else
        {
            // Reauthorization goes through the enable path and only swaps the confirmation
            // message.
            var body = reauth ? AppResources.SalesAgentReauthConfirmMsg : AppResources.SalesAgentEnableConfirmMsg;
            if (!await DisplayAlertAsync(
                    AppResources.SalesAgentEnableConfirmTitle,
                    body,
                    AppResources.SalesAgentEnableBtn,
                    AppResources.Cancel))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                // Enable returns the refreshed consent, and its package is what gets audited. The
                // audit action and old values depend on whether this was a reauthorization.
                var refreshed = _salesAgentConsent.Enable(user.Id.ToString(), user.Username);
                if (reauth)
                {
                    await AuditAsync(user.Id, "SALES_AGENT_CONSENT_REAUTHORIZED",
                        refreshed.ApprovedPackage,
                        oldValues: new { Enabled = true, consent.ApprovedPackage },
                        newValues: new { Enabled = true, refreshed.ApprovedPackage });
                }
                else
                {
                    await AuditAsync(user.Id, "SALES_AGENT_CONSENT_ENABLED",
                        refreshed.ApprovedPackage,
                        oldValues: new { Enabled = false, ApprovedPackage = (string?)null },
                        newValues: new { Enabled = true, refreshed.ApprovedPackage });
                }
                RefreshSalesAgentCard();
                await ToastAsync(AppResources.SalesAgentEnabledToast);
                // An immediate drain is requested only after enabling, never after revoking.
                CalneRel.Services.FiscalDrainSignals.RequestImmediateDrain();
            });
        }
    }

    /// <summary>
    /// Every consent audit entry is logged under the "Connector" category with the acting user's
    /// id.
    /// </summary>
    private Task AuditAsync(int userId, string action, string recordId, object oldValues, object newValues)
        => _db.LogActionAsync("Connector", action, recordId, oldValues, newValues, userId);

    /// <summary>
    /// When no handler, context or alert service is available, the toast is skipped and a completed
    /// task is returned.
    /// </summary>
    private Task ToastAsync(string message)
        => Handler?.MauiContext?.Services.GetService<IAlertService>()?.ShowToastAsync(message, duration: 3000)
           ?? Task.CompletedTask;
}
