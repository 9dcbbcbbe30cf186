/*
 * Drives a filterable, paged list of connector inbox rows, with payload preview, copy and manual
 * retry actions. Filter properties are read only when a load runs. BuildFilter turns the picker
 * indexes, texts and optional date range into a ConnectorActivityFilter, and LoadAsync passes that
 * filter to the repository with a (ticks, id) cursor. The next page starts from the last shown
 * row, and earlier cursors are kept on a stack so that going back pops one. Each load cancels the
 * one before it, and only the newest load may clear the busy flag. A retry resets and reprocesses
 * one row, audits the outcome and then reloads the current page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using CalneRel.Core.Support;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

/// <summary>
/// Operational activity/logs surface for connector integration_inbox rows.
/// Keyset-paged over the indexed inbox columns; explicit Apply Filters;
/// redacted raw payload disclosure only.
/// Manual retry reuses the existing processor and reports under the same-DB document/inbox idempotency.
/// </summary>
public sealed class ConnectorActivityViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// A load that returns exactly this many rows enables Next. A final page of exactly 20 rows
    /// therefore still offers Next, which then loads an empty page.
    /// </summary>
    public const int PageSize = 20;

    /// <summary>
    /// Picker index → ConnectorHealthState. Index 0 means all states (null). Enumerates the
    /// existing processor states only.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> OperationOptions { get; } =
        new[] { AppResources.ConnectorFilterAll, "SALE", "RETURN", "CANCEL" };
    /// <summary>
    /// The order must match StateByIndex position for position, because BuildFilter maps the
    /// selected index through that array.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> StateOptions { get; } = new[]
    {
        AppResources.ConnectorFilterAll,
        AppResources.ConnectorStateAccepted, AppResources.ConnectorStateProcessing,
        AppResources.ConnectorStateCompleted, AppResources.ConnectorStatOffline,
        AppResources.ConnectorStatReview, AppResources.ConnectorStateRejected,
        AppResources.ConnectorStateFailed,
    };
    /// <summary>
    /// Null at index 0 means no state filter, matching the "all" entry at position 0 of
    /// StateOptions.
    /// </summary>
    private static readonly ConnectorHealthState?[] StateByIndex =
    {
        null, ConnectorHealthState.Accepted, ConnectorHealthState.Processing,
        ConnectorHealthState.Completed, ConnectorHealthState.Offline,
        ConnectorHealthState.ManualReview, ConnectorHealthState.Rejected, ConnectorHealthState.Failed,
    };

    private readonly IIntegrationInboxRepository _inbox;
    private readonly IIntegrationProcessor _processor;
    private readonly IDatabaseService _database;
    private readonly IAuthenticationService _auth;
    private readonly IAlertService _alerts;

    public ConnectorActivityViewModel(
        IIntegrationInboxRepository inbox,
        IIntegrationProcessor processor,
        IDatabaseService database,
        IAuthenticationService auth,
        IAlertService alerts)
    {
        _inbox = inbox; _processor = processor; _database = database; _auth = auth; _alerts = alerts;
        // Only Next and Previous have CanExecute predicates. These are re-evaluated only when
        // RaisePagingChanged calls ChangeCanExecute.
        ApplyFiltersCommand = new Command(async () => await LoadFirstPageAsync());
        ClearFiltersCommand = new Command(async () => await ClearFiltersAsync());
        NextPageCommand = new Command(async () => await NextPageAsync(), () => HasNext);
        PreviousPageCommand = new Command(async () => await PreviousPageAsync(), () => HasPrevious);
        RetryCommand = new Command<InboxHealthRow>(async r => await RetryAsync(r));
        CopyIdCommand = new Command<InboxHealthRow>(async r => await CopyAsync(r?.MessageId));
        CopyErrorCommand = new Command<InboxHealthRow>(async r => await CopyAsync(r?.ErrorText));
        CopySourceCommand = new Command<InboxHealthRow>(async r => await CopyAsync(r?.SourceRef));
        // The default range is seeded from today, but it filters nothing until IsDateRangeEnabled
        // is set.
        var (from, to) = ConnectorActivityQuery.DefaultRange(DateTime.Today);
        _fromDate = from; _toDate = to;
        _selectedOperation = OperationOptions[0];
        _selectedState = StateOptions[0];
    }

    // ---------------------------------------------------------------- filters

    private string _selectedOperation;
    private string _selectedState;
    /// <summary>
    /// A value not found in the options falls back to index 0, the "all" entry. OperationIndex is
    /// raised as well, so bindings to either property stay in step.
    /// </summary>
    public string SelectedOperation { get => _selectedOperation; set { var v = OperationOptions[FindOptionIndex(OperationOptions, value)]; if (SetProperty(ref _selectedOperation, v)) OnPropertyChanged(nameof(OperationIndex)); } }
    /// <summary>
    /// The index setter clamps out-of-range input. For example, 7 with four options becomes 3
    /// ("CANCEL"), and -1 becomes 0.
    /// </summary>
    public int OperationIndex { get => FindOptionIndex(OperationOptions, _selectedOperation); set => SelectedOperation = OperationOptions[ClampIndex(value, OperationOptions.Count)]; }
    public string SelectedState { get => _selectedState; set { var v = StateOptions[FindOptionIndex(StateOptions, value)]; if (SetProperty(ref _selectedState, v)) OnPropertyChanged(nameof(StateIndex)); } }
    public int StateIndex { get => FindOptionIndex(StateOptions, _selectedState); set => SelectedState = StateOptions[ClampIndex(value, StateOptions.Count)]; }
    private string _sourceText = "";
    public string SourceText { get => _sourceText; set => SetProperty(ref _sourceText, value); }
    private string _documentText = "";
    public string DocumentText { get => _documentText; set => SetProperty(ref _documentText, value); }
    private DateTime? _fromDate;
    public DateTime? FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value); }
    private DateTime? _toDate;
    public DateTime? ToDate { get => _toDate; set => SetProperty(ref _toDate, value); }
    private bool _isDateRangeEnabled;
    public bool IsDateRangeEnabled { get => _isDateRangeEnabled; set => SetProperty(ref _isDateRangeEnabled, value); }

    public ICommand ApplyFiltersCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand CopyIdCommand { get; }
    public ICommand CopyErrorCommand { get; }
    public ICommand CopySourceCommand { get; }

    /// <summary>
    /// Unlike editing a single filter, which waits for Apply, clearing resets every filter to its
    /// default and reloads from page 1.
    /// </summary>
    private async Task ClearFiltersAsync()
    {
        OperationIndex = 0; StateIndex = 0; SourceText = ""; DocumentText = "";
        var (from, to) = ConnectorActivityQuery.DefaultRange(DateTime.Today);
        FromDate = from; ToDate = to; IsDateRangeEnabled = false;
        await LoadFirstPageAsync();
    }

    /// <summary>
    /// Index 0 or blank text becomes null, meaning no constraint, and text is trimmed. The picked
    /// dates are marked UTC without any conversion. The upper bound is the day after To, so with
    /// From = To = day D the range runs from D 00:00 up to, but not including, D+1 00:00, covering
    /// the whole of day D.
    /// </summary>
    private ConnectorActivityFilter BuildFilter() => new()
    {
        Operation = OperationIndex > 0 ? SelectedOperation : null,
        State = StateIndex > 0 && StateIndex < StateByIndex.Length ? StateByIndex[StateIndex] : null,
        SourceContains = string.IsNullOrWhiteSpace(SourceText) ? null : SourceText.Trim(),
        DocumentOrMessageContains = string.IsNullOrWhiteSpace(DocumentText) ? null : DocumentText.Trim(),
        FromTicks = IsDateRangeEnabled && _fromDate is { } f ? DateTime.SpecifyKind(f.Date, DateTimeKind.Utc).Ticks : null,
        ToTicks = IsDateRangeEnabled && _toDate is { } t
            ? DateTime.SpecifyKind(t.Date, DateTimeKind.Utc).AddDays(1).Ticks
            : null,
    };

    /// <summary>
    /// The comparison is ordinal, and a null or unknown value returns 0, so callers always get a
    /// valid index.
    /// </summary>
    private static int FindOptionIndex(System.Collections.Generic.IReadOnlyList<string> options, string value)
    {
        for (int i = 0; i < options.Count; i++)
            if (string.Equals(options[i], value, System.StringComparison.Ordinal)) return i;
        return 0;
    }

    /// <summary>
    /// An empty list yields 0 rather than letting Math.Clamp see a max below its min.
    /// </summary>
    private static int ClampIndex(int index, int count) => count > 0 ? Math.Clamp(index, 0, count - 1) : 0;

    // ---------------------------------------------------------------- paging

    public ObservableCollection<InboxHealthRow> Rows { get; } = new();
    /// <summary>Next-page is offered only when a full page came back. The exact total is deliberately
    /// NOT queried: on a potentially huge inbox a full COUNT scan would stall the query whose whole
    /// point is to be cheap; a filtered two-row probe is unnecessary machinery for manual triage.</summary>
    private bool _lastPageFull;
    /// <summary>
    /// Holds the start cursors of the pages before the current one, so its count is what
    /// HasPrevious reports.
    /// </summary>
    private readonly System.Collections.Generic.Stack<(long Ticks, int Id)> _previous = new();
    /// <summary>
    /// The first-page cursor uses the largest possible ticks and id.
    /// </summary>
    private (long Ticks, int Id) _start = (long.MaxValue, int.MaxValue);
    private int _pageNumber = 1;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The cursor history and page number are reset before loading, so Apply always restarts at
    /// page 1 under the new filter.
    /// </summary>
    public async Task LoadFirstPageAsync()
    {
        _previous.Clear();
        _start = (long.MaxValue, int.MaxValue);
        PageNumber = 1;
        await LoadAsync();
    }

    public async Task NextPageAsync()
    {
        // With no rows there is no last row to build the next cursor from.
        if (!HasNext || Rows.Count == 0) return;
        var last = Rows[Rows.Count - 1];
        _previous.Push(_start);
        // The next cursor is the last row's received ticks together with its id, so rows that
        // share a tick still have a distinct position.
        _start = (last.ReceivedAtUtc.Ticks, last.Id);
        PageNumber++;
        await LoadAsync();
    }

    public async Task PreviousPageAsync()
    {
        if (!HasPrevious) return;
        // Popping restores the exact cursor the earlier page was loaded with. Math.Max keeps the
        // page number at 1 or above.
        _start = _previous.Pop();
        PageNumber = Math.Max(1, PageNumber - 1);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // This load's source replaces _cts, so the finally block can tell whether a newer load has
        // started since.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        try
        {
            IsBusy = true;
            var rows = await _inbox.QueryActivityAsync(BuildFilter(), PageSize, _start.Ticks, _start.Id, cts.Token);
            if (cts.IsCancellationRequested) return; // stale response must not stomp a newer filter
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            // Rows and _lastPageFull change only on success. After a failure, the previous page
            // stays on screen.
            _lastPageFull = rows.Count == PageSize;
        }
        catch (OperationCanceledException)
        {
            // A newer filter won; it owns IsBusy and the row state.
        }
        catch
        {
            // A repository failure must not crash the page or leave it spinning forever: the finally
            // below resets IsBusy and leaves a coherent page for the operator to retry.
        }
        finally
        {
            // Only the latest load may clear the busy flag; a cancelled one must not stomp its spinner.
            if (ReferenceEquals(_cts, cts))
            {
                IsBusy = false;
                // IsEmpty depends on Rows, whose changes do not raise it, so it is raised
                // explicitly here.
                OnPropertyChanged(nameof(IsEmpty));
                RaisePagingChanged();
            }
        }
    }

    /// <summary>
    /// This cancels the current load while leaving _cts pointing at it, so that load's finally
    /// still clears IsBusy.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    // ---------------------------------------------------------------- row state

    private bool _isBusy;
    /// <summary>
    /// IsEmpty depends on IsBusy, so both are raised together.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsEmpty)); } }
    public bool IsEmpty => !IsBusy && Rows.Count == 0;
    public int PageNumber { get => _pageNumber; private set => SetProperty(ref _pageNumber, value); }
    public bool HasPrevious => _previous.Count > 0;
    public bool HasNext => _lastPageFull;
    public string PageLabel => $"{AppResources.ConnectorActivityPage} {PageNumber}";

    // ---------------------------------------------------------------- drill-down

    /// <summary>
    /// Redacted raw-payload preview for one inbox row. Only command_json is shown, redacted and bounded.
    /// </summary>
    public async Task<string> GetRedactedPayloadAsync(int inboxId)
    {
        // A missing row, blank CommandJson, a null result from Redact or any exception all produce
        // the same no-payload text. Redact is given a bound of 4000.
        try
        {
            var row = await _inbox.GetByIdAsync(inboxId);
            if (row is null || string.IsNullOrWhiteSpace(row.CommandJson)) return AppResources.ConnectorActivityNoPayload;
            return SupportTelemetry.Redact(row.CommandJson, 4000) ?? AppResources.ConnectorActivityNoPayload;
        }
        catch
        {
            return AppResources.ConnectorActivityNoPayload;
        }
    }

    // ---------------------------------------------------------------- manual retry

    private async Task RetryAsync(InboxHealthRow? row)
    {
        if (row is null) return;
        // The safety check comes before the busy check, so an unsafe row gets its toast even while
        // a load is running.
        if (!row.CanSafeRetry)
        {
            await _alerts.ShowToastAsync(AppResources.ConnectorRetryNotSafe);
            return;
        }
        // While a load or another retry is in progress, the click is ignored without any message.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            // The row is reset before it is processed. If the repository refuses the reset,
            // nothing is processed and the operator sees the not-safe toast.
            var reset = await _inbox.ResetFailedForRetryAsync(row.Id, DateTime.UtcNow);
            if (!reset)
            {
                await _alerts.ShowToastAsync(AppResources.ConnectorRetryNotSafe);
                return;
            }
            // Only this row id is processed. Its resulting status is both audited and shown in the
            // toast.
            var result = await _processor.ProcessPendingAsync(row.Id);
            await AuditRetryAsync(row, result.Status.ToString());
            await _alerts.ShowToastAsync($"{AppResources.ConnectorRetryDone}: {result.Status}");
        }
        catch (Exception)
        {
            await _alerts.ShowToastAsync(AppResources.ConnectorRetryFailed);
        }
        finally
        {
            // IsBusy is cleared first, and LoadAsync then sets it again. The reload reuses the
            // current cursor, so the operator stays on the same page.
            IsBusy = false;
            await LoadAsync();
        }
    }

    private async Task AuditRetryAsync(InboxHealthRow row, string newStatus)
    {
        try
        {
            // When no user is signed in, the audit entry is recorded under id 0.
            var me = await _auth.GetCurrentUserAsync();
            await _database.LogActionAsync(
                "Connector",
                "CONNECTOR_MANUAL_RETRY",
                row.Id.ToString(),
                null,
                new { row.SourceRef, row.MessageId, Operation = newStatus },
                me?.Id ?? 0);
        }
        catch (Exception)
        {
            // Audit is best-effort; the retry result must not be masked by a logging failure.
        }
    }

    private async Task CopyAsync(string? text)
    {
        // Blank values are neither copied nor announced with a toast.
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            await Clipboard.Default.SetTextAsync(text);
            await _alerts.ShowToastAsync(AppResources.Copied);
        }
        catch (Exception)
        {
            // No clipboard on this platform — the value stays readable on screen.
        }
    }

    /// <summary>
    /// This is called only from the finally block of the newest load, after IsBusy has been
    /// cleared.
    /// </summary>
    private void RaisePagingChanged()
    {
        OnPropertyChanged(nameof(HasNext));
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(PageLabel));
        (NextPageCommand as Command)?.ChangeCanExecute();
        (PreviousPageCommand as Command)?.ChangeCanExecute();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equality uses object.Equals, so equal strings or equal boxed values raise no event.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        // PageLabel is built from PageNumber, so it must be raised whenever PageNumber changes.
        if (name == nameof(PageNumber)) OnPropertyChanged(nameof(PageLabel));
        return true;
    }
}
