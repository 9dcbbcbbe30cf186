/*
 * Adds two admin-only actions to the connector settings page. The inbox handler takes the
 * InboxHealthRow bound as the button's CommandParameter and, through an action sheet, either
 * copies its message id or shows the redacted payload looked up by the row's id. The export
 * handler collects service state, the port, LAN exposure and whether a token is saved, runs the
 * diagnostics checks and summarizes inbox state counts. It writes the result as a text report in
 * the cache directory and opens the share sheet on it.
 */
using System.Security.Cryptography;
using System.Text;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace CalneRel.Views;

/// <summary>
/// Settings -> Connector: per-command inbox actions (copy id, view redacted payload)
/// and the diagnostics export shared as a text file.
/// </summary>
public partial class ConnectorSettingsPage
{
    public sealed class DiagRow
    {
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        public Microsoft.Maui.Graphics.Color StatusColor { get; set; } = Microsoft.Maui.Graphics.Colors.Gray;
    }

    private static readonly string[] CatalogPolicyTokens =
    [
        "NONE",
        "CREATE_IF_MISSING",
        "SYNC_IF_ERP_MANAGED",
    ];

    private async void OnInboxRetryClicked(object? sender, EventArgs e)
    {
        // Returns silently when there is no host page or the sender is not a button carrying a
        // row, before any permission prompt.
        if (HostPage is null || (sender as Button)?.CommandParameter is not InboxHealthRow row)
            return;
        // A null result means no admin user is available, so nothing else runs.
        if (await RequireCurrentUserAsync(adminOnly: true) is null)
            return;

        var action = await AppActionSheetPage.ShowAsync(
            HostPage,
            $"{row.Operation} · {row.SourceRef}",
            AppResources.Cancel,
            null,
            AppResources.ConnectorCopyId,
            AppResources.ConnectorViewPayload);

        // Cancelling or dismissing the sheet matches neither button text, so neither branch runs.
        if (action == AppResources.ConnectorCopyId)
        {
            // A null MessageId puts an empty string on the clipboard.
            await Clipboard.Default.SetTextAsync(row.MessageId ?? "");
            await ToastAsync(AppResources.Copied);
        }
        else if (action == AppResources.ConnectorViewPayload)
        {
            var body = await Activity.GetRedactedPayloadAsync(row.Id);
            await DisplayAlertAsync(AppResources.ConnectorViewPayload, body, AppResources.OkBtn);
        }
    }

    private async void OnExportDiagnosticsClicked(object? sender, EventArgs e)
    {
        if (await RequireCurrentUserAsync(adminOnly: true) is null)
            return;

        try
        {
            var root = await GetEffectiveRootAsync();
            // Only whether the token is non-blank goes into the report input, never its value.
            var token = await _prefs.GetAsync(TokenKey, "");
            var input = new ConnectorDiagnosticsInput(
                root,
                _http.IsRunning,
                HttpPort(),
                _http.IsLanExposed,
                !string.IsNullOrWhiteSpace(token));

            var report = await _diagnostics.RunAsync(input);
            var aggregates = await _inbox.GetStateAggregatesAsync();
            var health = ConnectorHealth.Summarize(aggregates);

            var sb = new StringBuilder();
            sb.AppendLine($"MimeNia — Connector diagnostics · {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");
            sb.AppendLine($"Service: {(_http.IsRunning ? "online" : "offline")}  LAN: {_http.IsLanExposed}");
            sb.AppendLine(
                $"Commands — accepted:{health.Accepted} processing:{health.Processing} " +
                $"completed:{health.Completed} offline:{health.Offline} review:{health.ManualReview} " +
                $"rejected:{health.Rejected} failed:{health.Failed} total:{health.Total}");
            sb.AppendLine();
            // Each check gives one line, with its key and detail passed through DiagTitle and
            // DiagDetail.
            foreach (var c in report.Checks)
                sb.AppendLine($"[{c.Status}] {DiagTitle(c.Key)} — {DiagDetail(c.Detail)}");

            var cache = FileSystem.CacheDirectory;
            // The name is stamped to the second, so an export at 14:03:07 becomes
            // connector-diagnostics-20240101-140307.txt, and a second export within that same
            // second overwrites it.
            var path = System.IO.Path.Combine(cache, $"connector-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt");
            await File.WriteAllTextAsync(path, sb.ToString());
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = AppResources.ConnectorExportDiagnostics,
                File = new ShareFile(path),
            });
        }
        catch (Exception ex)
        {
            _ = ex;
            // A failure while gathering, writing or sharing ends here with one toast, and the
            // exception is not shown.
            await ToastAsync(AppResources.ConnectorFolderOpenFailed);
        }
    }
}
