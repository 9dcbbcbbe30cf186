using System.Globalization;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Printing;

/// <summary>Boundary store on Preferences — same device-local pattern as the other
/// settings. The wire value and honesty source; the enablement timestamp is
/// client time, as documented.</summary>
public sealed class SnapshotBoundaryService : ISnapshotBoundaryService
{
    internal const string UtcKey = "snapshot.boundary.utc";
    internal const string RecordedByKey = "snapshot.boundary.recorded_by";

    private readonly IPreferencesService _preferences;

    public SnapshotBoundaryService(IPreferencesService preferences)
    {
        _preferences = preferences;
    }

    public async Task<SnapshotBoundary> GetAsync()
    {
        try
        {
            // Missing keys read back as empty strings; SnapshotBoundary.Parse decides what an
            // unset store means.
            var raw = await _preferences.GetAsync(UtcKey, "");
            var by = await _preferences.GetAsync(RecordedByKey, "");
            return SnapshotBoundary.Parse(raw, by);
        }
        catch (Exception)
        {
            return SnapshotBoundary.None;
        }
    }

    public async Task<SnapshotBoundary> EnsureRecordedAsync(string recordedBy)
    {
        var existing = await GetAsync();
        // Idempotent: once a boundary is established it is returned unchanged, and a later
        // operator never overwrites it.
        if (existing.IsEstablished) return existing;

        // A null, empty or whitespace operator falls back to the unattributed marker; otherwise
        // the name is trimmed.
        var by = string.IsNullOrWhiteSpace(recordedBy)
            // Migration: enabled before this feature existed — recorded only as
            // the becoming-active moment with an unattributed marker.
            ? "unattributed migration" //migration, no operator known
            : recordedBy.Trim();

        var boundary = new SnapshotBoundary(DateTime.UtcNow, by);
        // The operator is written before the timestamp, so a partial write leaves only the
        // attribution behind. The next call then still stamps the boundary.
        await _preferences.SetAsync(RecordedByKey, boundary.RecordedBy);
        // Round-trip "O" format in the invariant culture, so the stored UTC value parses the same
        // way on any locale.
        await _preferences.SetAsync(UtcKey, boundary.EffectiveUtc.ToString("O", CultureInfo.InvariantCulture));
        return boundary;
    }
}
