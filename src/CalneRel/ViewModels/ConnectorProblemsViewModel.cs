/*
 * Loads inbox state aggregates as problem groups, then a capped count of the connector's
 * quarantine folder, and publishes each stage as a view state. Every LoadAsync call cancels the
 * previous token and installs its own, and after each await it compares that token with the field,
 * so a superseded or cancelled load returns without touching the screen. All view changes go
 * through SetView, which moves to the main thread and raises change events for every property
 * derived from the current view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;

namespace CalneRel.ViewModels;

/// <summary>View-model for the read-only connector-problems screen. It shows the inbox state aggregates
/// plus a count-only quarantine figure and has no executable action path.</summary>
public sealed class ConnectorProblemsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Passed as the limit argument when counting commands in the quarantine folder.
    /// </summary>
    private const int QuarantineCap = 999;

    public ObservableCollection<ConnectorProblemGroup> Groups { get; }
        = new ObservableCollection<ConnectorProblemGroup>();
    private readonly IIntegrationInboxRepository _inbox;
    private CancellationTokenSource _cts;
    private ConnectorProblemsView _view = ConnectorProblemsView.Loading();

    public ConnectorProblemsViewModel(IIntegrationInboxRepository inbox) { _inbox = inbox; }

    /// <summary>Loads the inbox aggregates and the quarantine count.</summary>
    public async Task LoadAsync(string connectorRoot)
    {
        // The earlier load's token is cancelled before a new one is made, so that load stops at
        // its next check.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        // The local copy is kept so that later checks can tell whether a newer call has replaced
        // the field.
        _cts = cts;
        Groups.Clear(); SetView(ConnectorProblemsView.Loading());
        IReadOnlyList<ConnectorProblemItem> items;
        // Example: load A is awaiting, and load B starts and replaces _cts. When A resumes it sees
        // _cts != cts and returns, so B's results are never overwritten.
        try { var aggs = await _inbox.GetStateAggregatesAsync(cts.Token); if (cts.IsCancellationRequested || _cts != cts) return; items = ConnectorProblemsModel.BuildGroups(aggs); }
        catch (OperationCanceledException) { return; }
        catch (Exception) { if (_cts != cts) return; Groups.Clear(); SetView(ConnectorProblemsView.Failed()); return; }
        // Groups appear before the quarantine count is known, and the view stays Loading until the
        // final SetView.
        if (MainThread.IsMainThread) ReplaceGroups(items);
        else MainThread.BeginInvokeOnMainThread(() => ReplaceGroups(items));
        // With a blank connectorRoot these defaults are kept: a count of zero and not failed, so
        // the loaded view still appears.
        var quarantine = new BoundedCommandCount(0, false);
        bool quarantineFailed = false;
        try { if (!string.IsNullOrWhiteSpace(connectorRoot)) quarantine = await ConnectorFolderCounter.CountCommandsAsync(connectorRoot, "quarantine", QuarantineCap, cts.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception) { quarantineFailed = true; }
        // A quarantine failure does not stop the load, but a superseded or cancelled load still
        // stops here.
        if (cts.IsCancellationRequested || _cts != cts) return;
        SetView(ConnectorProblemsView.Loaded(items, quarantine, quarantineFailed));
    }

    /// <summary>
    /// Only cancels; the view is not changed, so it stays in its current state.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>Cancels any load in progress and replaces the group rows with the LoadFailed representation.</summary>
    public void MarkLoadFailed()
    {
        // Cancelling first makes an in-flight load return at its next check instead of replacing
        // the Failed view.
        _cts?.Cancel();
        Groups.Clear();
        SetView(ConnectorProblemsView.Failed());
    }

    /// <summary>
    /// Resource keys are resolved at conversion time, so text follows the resources active when the
    /// groups are rebuilt.
    /// </summary>
    private static ConnectorProblemGroup ToGroup(ConnectorProblemItem it) => new ConnectorProblemGroup
    {
        Category = it.Category,
        State = it.State,
        Count = it.Count,
        Title = AppResources.Get(it.Guidance.TitleKey),
        Explanation = AppResources.Get(it.Guidance.ExplanationKey),
        RecommendedAction = AppResources.Get(it.Guidance.ActionKey),
        AccentColorKey = it.AccentColorKey,
        IsActionable = it.IsActionable
    };
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    void ReplaceGroups(IReadOnlyList<ConnectorProblemItem> items)
    {
        Groups.Clear();
        foreach (var it in items) Groups.Add(ToGroup(it));
    }

    private void SetView(ConnectorProblemsView view)
    {
        if (MainThread.IsMainThread) Apply(view);
        else MainThread.BeginInvokeOnMainThread(() => Apply(view));
    }

    /// <summary>
    /// Every public property reads _view, so all of them are raised whenever it is replaced.
    /// </summary>
    private void Apply(ConnectorProblemsView view)
    {
        _view = view;
        OnPropertyChanged(nameof(State)); OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(HasLoadedResults)); OnPropertyChanged(nameof(QuarantineCount));
        OnPropertyChanged(nameof(QuarantineText)); OnPropertyChanged(nameof(HasQuarantine));
        OnPropertyChanged(nameof(QuarantineUnavailable)); OnPropertyChanged(nameof(IsHealthy));
    }

    public ConnectorTruthState State => _view.State;
    public bool IsBusy => _view.IsLoading;
    public bool IsFailed => _view.ShowLoadFailed;
    public bool HasLoadedResults => !_view.IsLoading && !_view.GroupsFailed;
    public int QuarantineCount => _view.Quarantine.Count;
    public string QuarantineText => _view.QuarantineText;
    public bool HasQuarantine => _view.HasQuarantine;
    public bool QuarantineUnavailable => _view.ShowQuarantineUnavailable;
    public bool IsHealthy => _view.ShowHealthy;
}
