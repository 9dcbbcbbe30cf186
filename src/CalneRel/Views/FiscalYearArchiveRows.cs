/*
 * Row models for the fiscal year archives page. EligibleYearRow carries fixed display values for a
 * year that may be archived, plus a CanCreate flag that raises PropertyChanged whenever it
 * actually changes. SealedArchiveRow carries an existing archive's values, several of them
 * settable, and raises no change events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalneRel.Core.Archival;

namespace CalneRel.Views;

/// <summary>
/// One eligible fiscal year on the archives page. CanCreate is recomputed while the page is
/// busy, so it notifies its binding.
/// </summary>
public sealed class EligibleYearRow : INotifyPropertyChanged
{
    private bool _canCreate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ArchivePreflightResult Preflight { get; init; } = null!;
    public int Year { get; init; }
    public string CountsText { get; init; } = "";
    public bool IsAllowed { get; init; }
    public string StatusText { get; init; } = "";
    public Color StatusColor { get; init; } = Colors.Gray;
    public string BlockerText { get; init; } = "";
    public bool HasBlockers { get; init; }
    public string RejectedInfo { get; init; } = "";
    public bool HasRejected { get; init; }

    public bool CanCreate
    {
        get => _canCreate;
        set
        {
            // Setting the same value again returns early, so repeated assignments during busy
            // updates don't fire redundant binding refreshes.
            if (_canCreate == value) return;
            _canCreate = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in "CanCreate" when called from that setter, so the event names the
    /// right property.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One archive already written, sealed or purged, on the archives page.</summary>
public sealed class SealedArchiveRow
{
    public int Id { get; init; }
    public int Year { get; init; }
    public string Sha { get; init; } = "";
    public string IdentityText { get; init; } = "";
    public string CountsText { get; set; } = "";
    public string CreatedText { get; set; } = "";
    public string FileInfoText { get; set; } = "";
    public string State { get; set; } = "";
    public bool CanPurge { get; set; }
    public string StateText { get; set; } = "";
    public Color StateColor { get; set; } = Colors.Gray;
}
