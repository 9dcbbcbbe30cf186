/*
 * Runs the fiscal-year archives screen: on its first successful activation it checks for a current
 * user, then fills two bound lists from the archive service, one of preflight results for eligible
 * years (newest first) and one of existing archives. The create, verify, export and purge handlers
 * each find their row through the tapped control's BindingContext and run their service call
 * inside RunBusyAsync. They then reload both lists, or report the outcome through a toast, an
 * alert or the status banner. Busy-state changes recompute each eligible row's CanCreate, and a
 * purge only proceeds after the operator types the archive's year.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Core.Archival;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Archival;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

/// <summary>
/// Settings → fiscal-year archives. Lists eligible years (with preflight blockers)
/// and existing archives with their counts, plus per-archive Verify / Export CSV /
/// Export manifest / Export PDF / Purge actions.
///
/// Presentation only — business rules live in the archive service and ArchiveDisplayStatus.
/// </summary>
public partial class FiscalYearArchivesPage : SettingsSection
{
    private readonly IFiscalYearArchiveService _archives;
    private readonly IToastService _toast;
    /// <summary>
    /// Set only after the user check passes and LoadAsync completes, so a failed check or a
    /// throwing load leaves it false and the next activation tries again.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<EligibleYearRow> EligibleYears { get; } = new();
    public ObservableCollection<SealedArchiveRow> Archives { get; } = new();

    /// <summary>
    /// Policy note shown atop the page; localized resource.
    /// </summary>
    public string PolicyNote => AppResources.FiscalArchivesPolicyNote;

    /// <summary>
    /// These flags are computed, and collection changes raise no PropertyChanged for them, so
    /// RefreshCollectionFlags must run after the lists are refilled.
    /// </summary>
    public bool HasEligibleYears => EligibleYears.Count > 0;
    public bool HasArchives => Archives.Count > 0;

    /// <summary>
    /// Empty-state visibility flags, one per list.
    /// </summary>
    public bool HasNoEligibleYears => !HasEligibleYears;
    public bool HasNoArchives => !HasArchives;

    /// <summary>
    /// Starting empty keeps HasStatusBanner false until an action writes a message.
    /// </summary>
    private string _statusBanner = "";
    public bool HasStatusBanner => !string.IsNullOrWhiteSpace(_statusBanner);
    public string StatusBanner
    {
        get => _statusBanner;
        // Raising both names keeps the banner's visibility in step with its text; a
        // whitespace-only value counts as no banner.
        private set { _statusBanner = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatusBanner)); }
    }

    /// <summary>
    /// The lifecycle hook runs the initial load.
    /// </summary>
    public FiscalYearArchivesPage(IAuthenticationService authService, IFiscalYearArchiveService archives, IToastService toast) : base(authService)
    {
        InitializeComponent();
        _archives = archives;
        _toast = toast;
        // Binding to the page itself lets the XAML reach the collections and flags directly.
        BindingContext = this;
    }

    public override async Task OnActivatedAsync()
    {
        if (_loaded) return;
        await RunBusyAsync(async () =>
        {
            // A null user ends the load early, which leaves _loaded false.
            if (await RequireCurrentUserAsync(true) == null) return;
            await LoadAsync();
            _loaded = true;
        });
    }

    private async Task LoadAsync()
    {
        // Each reload clears any message left by an earlier verify or export.
        StatusBanner = "";
        var eligible = await _archives.PreflightEligibleYearsAsync();
        EligibleYears.Clear();
        // Eligible years are sorted newest first, while archives keep the order the service
        // returns.
        foreach (var p in eligible.OrderByDescending(p => p.TargetFiscalYear))
            EligibleYears.Add(BuildEligibleRow(p));

        var sealed_ = await _archives.ListArchivesAsync();
        Archives.Clear();
        foreach (var a in sealed_)
            Archives.Add(BuildArchiveRow(a));

        RefreshCollectionFlags();
    }

    private EligibleYearRow BuildEligibleRow(ArchivePreflightResult p)
    {
        // Each blocker key becomes one localized bullet line, so two keys give "• A\n• B"; with no
        // keys the text is empty.
        var blockers = string.Join("\n", ArchiveDisplayStatus.BlockerResourceKeys(p)
            .Select(k => "• " + AppResources.Get(k)));

        // HasBlockers needs both a disallowed year and at least one blocker line. CanCreate
        // reflects IsPageBusy at build time, and OnBusyStateChanged updates it afterwards.
        var row = new EligibleYearRow
        {
            Preflight = p,
            Year = p.TargetFiscalYear,
            CountsText = string.Format(AppResources.ArchiveCountsFormat,
                p.CandidateTransactions.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                p.CandidateItems.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)),
            IsAllowed = p.Allowed,
            StatusText = p.Allowed ? AppResources.ArchiveStatusAllowed : AppResources.ArchiveStatusBlocked,
            StatusColor = p.Allowed ? Color.FromArgb("#16A34A") : Color.FromArgb("#D97706"),
            BlockerText = blockers,
            HasBlockers = !p.Allowed && blockers.Length > 0,
            RejectedInfo = p.RejectedCount > 0
                ? string.Format(AppResources.ArchiveRejectedInfoFormat, p.RejectedCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))
                : "",
            HasRejected = p.RejectedCount > 0,
            CanCreate = ArchiveDisplayStatus.CanCreate(p, IsPageBusy)
        };
        return row;
    }

    private static SealedArchiveRow BuildArchiveRow(FiscalYearArchive a)
    {
        // Only the Sealed state enables purging and shows green; every other state is displayed as
        // purged.
        var isSealed = a.State == FiscalYearArchiveState.Sealed;
        var row = new SealedArchiveRow
        {
            Id = a.Id,
            Year = a.FiscalYear,
            Sha = ShortHash(a.FileSha256),
            IdentityText = $"NUI {a.BusinessNui} · POS {a.PosId}",
        };
        row.CountsText = string.Format(AppResources.ArchiveCountsFormat,
            a.TransactionCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            a.TransactionItemCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        row.CreatedText = string.Format(AppResources.ArchiveCreatedFormat,
            a.SealedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture));
        row.FileInfoText = string.Format(AppResources.ArchiveFileInfoFormat, HumanSize(a.FileSize), ShortHash(a.FileSha256));
        row.State = a.State;
        row.CanPurge = isSealed;
        row.StateText = isSealed ? AppResources.ArchiveStateSealed : AppResources.ArchiveStatePurged;
        row.StateColor = isSealed ? Color.FromArgb("#16A34A") : Color.FromArgb("#475569");
        return row;
    }

    /// <summary>
    /// All four flags are derived from the two collections, so each one must be renotified.
    /// </summary>
    private void RefreshCollectionFlags()
    {
        OnPropertyChanged(nameof(HasEligibleYears));
        OnPropertyChanged(nameof(HasArchives));
        OnPropertyChanged(nameof(HasNoEligibleYears));
        OnPropertyChanged(nameof(HasNoArchives));
    }

    /// <summary>
    /// Busy toggles must recompute per-row CanCreate too — bindings on a model
    /// don't refresh from page-level IsPageBusy changes alone.
    /// </summary>
    protected override void OnBusyStateChanged()
    {
        // Each row keeps its Preflight result, so CanCreate can be recomputed here without
        // querying the service again.
        foreach (var row in EligibleYears)
            row.CanCreate = ArchiveDisplayStatus.CanCreate(row.Preflight, IsPageBusy);
    }

    /// <summary>
    /// Refresh reloads both lists under the busy guard without touching any row.
    /// </summary>
    private async void OnRefreshClicked(object sender, EventArgs e)
        => await RunBusyAsync(LoadAsync);

    private async void OnCreateClicked(object sender, EventArgs e)
    {
        // All rows share this handler, and the row comes from the button's BindingContext; any
        // other context is ignored.
        if ((sender as BindableObject)?.BindingContext is not EligibleYearRow row) return;
        await RunBusyAsync(async () =>
        {
            // With no current user, a null username is passed to the service.
            var result = await _archives.CreateArchiveAsync(row.Year, CurrentUser?.Username);
            if (result.Created)
            {
                _toast.ShowSuccess(string.Format(AppResources.ArchiveCreatedToastFormat, row.Year));
                await LoadAsync();
            }
            else
            {
                // A service error message takes precedence over the preflight bullets. If both are
                // absent, the alert shows an empty message.
                var blockers = result.Error
                    ?? (result.Preflight is null ? "" : string.Join("\n", ArchiveDisplayStatus.BlockerResourceKeys(result.Preflight)
                        .Select(k => "• " + AppResources.Get(k))));
                await DisplayAlertAsync(AppResources.ArchiveCreateBlockedTitle, blockers, AppResources.OkBtn);
            }
        });
    }

    private async void OnVerifyClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not SealedArchiveRow row) return;
        await RunBusyAsync(async () =>
        {
            var verify = await _archives.VerifyArchiveAsync(row.Id);
            // Mismatches are joined with "; " into one banner line instead of an alert.
            StatusBanner = verify.Ok
                ? AppResources.ArchiveVerifyOk
                : string.Format(AppResources.ArchiveVerifyFailedFormat, string.Join("; ", verify.Mismatches));
        });
    }

    private async void OnExportCsvClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not SealedArchiveRow row) return;
        await RunBusyAsync(async () =>
        {
            // The exported file's path is reported in the banner. The manifest and PDF handlers
            // below follow the same pattern.
            var path = await _archives.ExportArchiveCsvAsync(row.Id);
            StatusBanner = string.Format(AppResources.ArchiveExportedFormat, path);
        });
    }

    private async void OnExportManifestClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not SealedArchiveRow row) return;
        await RunBusyAsync(async () =>
        {
            var path = await _archives.ExportManifestAsync(row.Id);
            StatusBanner = string.Format(AppResources.ArchiveExportedFormat, path);
        });
    }

    private async void OnExportPdfClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not SealedArchiveRow row) return;
        await RunBusyAsync(async () =>
        {
            var path = await _archives.ExportArchiveCertificatePdfAsync(row.Id);
            StatusBanner = string.Format(AppResources.ArchiveExportedFormat, path);
        });
    }

    private async void OnPurgeClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not SealedArchiveRow row) return;
        // The confirmation prompt needs a host page; without one the tap does nothing.
        if (HostPage is null) return;
        // Operator-typed year confirmation — a tap alone never deletes. The prompt shows
        // the counts and hash too so the operator can confirm the right archive.
        var msg = string.Format(AppResources.ArchivePurgeConfirmFormat, row.Year, row.CountsText, row.Sha);
        // The prompt starts empty, so the year must be typed before the accept tap; maxLength 8
        // and the numeric keyboard only limit what can be typed.
        var typed = await AppPromptPage.ShowAsync(HostPage,
            AppResources.ArchivePurgeConfirmTitle, msg,
            AppResources.ArchivePurgeConfirmAccept, AppResources.Cancel,
            maxLength: 8, keyboard: Microsoft.Maui.Keyboard.Numeric);
        // Null means the operator cancelled, so nothing is shown.
        if (typed is null) return;
        // Only surrounding whitespace is forgiven: for year 2023, "2023 " passes but "02023" or
        // "23" sets the mismatch banner.
        if (typed.Trim() != row.Year.ToString())
        {
            StatusBanner = AppResources.ArchivePurgeMismatch;
            return;
        }
        await RunBusyAsync(async () =>
        {
            // The purge only starts after the typed year matched.
            var result = await _archives.PurgeArchiveAsync(row.Id, CurrentUser?.Username);
            if (result.Purged)
            {
                _toast.ShowSuccess(string.Format(AppResources.ArchivePurgedToastFormat, row.Year));
                await LoadAsync();
            }
            else
            {
                // Unlike create, the purge decision's bullets take precedence over the error text,
                // and an absent error becomes an empty message.
                var blockers = result.Decision is null
                    ? result.Error ?? ""
                    : string.Join("\n", ArchiveDisplayStatus.PurgeBlockerResourceKeys(result.Decision)
                        .Select(k => "• " + AppResources.Get(k)));
                await DisplayAlertAsync(AppResources.ArchivePurgeBlockedTitle, blockers, AppResources.OkBtn);
            }
        });
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches GB, with at most one decimal
    /// place. For example, 1536 gives "1.5 KB", 500 gives "500 B" and 1048576 gives "1 MB"; zero or
    /// negative sizes give "0 KB".
    /// </summary>
    private static string HumanSize(long bytes)
    {
        if (bytes <= 0) return "0 KB";
        string[] units = { "B", "KB", "MB", "GB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    /// <summary>
    /// Null or empty gives a dash, a longer hash is cut to its first 12 characters plus an
    /// ellipsis, and a hash of 12 or fewer characters is shown whole.
    /// </summary>
    private static string ShortHash(string? sha)
        => string.IsNullOrEmpty(sha) ? "—" : sha.Length > 12 ? sha[..12] + "…" : sha;
}
