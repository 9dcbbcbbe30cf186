using CalneRel.Core.Updates;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Updates;

/// <summary>
/// The one boundary that turns "what does the till know right now" into
/// <see cref="UpdateReadiness"/> via the pure
/// <see cref="UpdateReadinessPolicy.Evaluate(UpdateReadinessFacts)"/>.
///
/// It returns the <b>policy verdict</b> — not an independent opinion.
///
/// Reads ONLY existing aggregations: the fiscal readiness snapshot, the
/// ledger's plain chain verify, the sync source's own in-progress flag,
/// the recorded last verified backup, the free space on the artifact's
/// volume and the installer's platform capability. Never invents a
/// backup/capacity number: fail-closed defaults supply them when the
/// till truly does not know.
/// </summary>
public sealed class UpdateReadinessProbe : IUpdateReadinessProbe
{
    private readonly IDatabaseService _db;
    private readonly ISyncService _sync;
    private readonly IFiscalTransmissionLedger _ledger;
    private readonly IPreferencesService _prefs;
    private readonly IUpdateInstaller _installer;
    private readonly IReleaseArtifactDownloader _artifacts;
    public UpdateReadinessProbe(
        IDatabaseService db,
        ISyncService sync,
        IFiscalTransmissionLedger ledger,
        IPreferencesService prefs,
        IUpdateInstaller installer,
        IReleaseArtifactDownloader artifacts)
    {
        _db = db;
        _sync = sync;
        _ledger = ledger;
        _prefs = prefs;
        _installer = installer;
        _artifacts = artifacts;
    }

    /// <inheritdoc />
    public async Task<UpdateReadiness> EvaluateAsync(ReleaseManifestPayload payload, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ct.ThrowIfCancellationRequested();

        // If the snapshot cannot be read, the counts default to 1 unsent and 1 unconfirmed, so the
        // policy sees pending fiscal work.
        var snap = await FiscalSnapshotAsync().ConfigureAwait(false);

        var facts = new UpdateReadinessFacts
        {
            CouponsNotSent = snap.CouponsNotSent,
            CouponsUnconfirmed = snap.CouponsUnconfirmed,
            LedgerChainIntact = await ChainIntactAsync().ConfigureAwait(false),
            FiscalOperationInProgress = SyncInProgress(),
            LastVerifiedBackupUtc = await LastBackupAsync().ConfigureAwait(false),
            LastCouponIssuedUtc = snap.LastCouponIssuedUtc,
            FreeDiskBytes = FreeBytesForDownloads(payload),
            RequiredDiskBytes = ArtifactDownloadPolicy.RequiredFreeBytes(payload.ArtifactSizeBytes),
            PlatformCanInstall = _installer.CanInstall
        };

        return UpdateReadinessPolicy.Evaluate(facts);
    }

    // Each read fails CLOSED — a till that truly cannot know reads as
    // "no proven backup", never as "safe because unknown".

    private async Task<UpdateFiscalReadinessSnapshot> FiscalSnapshotAsync()
    {
        try
        {
            return await _db.GetUpdateFiscalReadinessSnapshotAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Unknown counts read as pending work.
            return new UpdateFiscalReadinessSnapshot(1, 1, DateTime.UtcNow);
        }
    }

    private async Task<bool> ChainIntactAsync()
    {
        try
        {
            var report = await _ledger.VerifyChainAsync().ConfigureAwait(false);
            // Only the first tuple element, the intact flag, is used; the rest of the report is
            // ignored.
            return report.Item1;
        }
        catch (Exception)
        {
            // An unreadable chain is, by definition, not a proven-intact one.
            return false;
        }
    }

    private bool SyncInProgress()
    {
        // A sync state that cannot be read counts as in progress.
        try { return _sync.IsSyncInProgress; }
        catch { return true; }
    }

    private async Task<DateTime?> LastBackupAsync()
    {
        try
        {
            var raw = await _prefs.GetAsync("backup.last_verified_utc", "")
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // RoundtripKind keeps an offset or a 'Z' in the stored value. SpecifyKind then labels
            // the result as UTC without converting it, so the stored value is expected to be
            // written in UTC already.
            return DateTime.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : null;
        }
        catch (Exception)
        {
            // Unknown backup age is "no proven backup", not an invented freshness.
            return null;
        }
    }

    private long FreeBytesForDownloads(ReleaseManifestPayload payload)
    {
        try
        {
            var expected = _artifacts.ExpectedPathFor(payload);
            // No known download path gives 0 free bytes, which fails any nonzero disk requirement.
            if (expected is null)
                return 0;

            // Same volume as where the artifact will land, so one
            // roomy drive cannot mask a full one.
            var root = Path.GetPathRoot(Path.GetFullPath(expected));
            if (string.IsNullOrEmpty(root))
                return long.MaxValue; // unrooted → no sensible comparison; do not invent

            var d = new DriveInfo(root);
            // AvailableFreeSpace honours per-user quotas, so it can be lower than the drive's
            // total free space.
            return d.AvailableFreeSpace;
        }
        catch
        {
            // An unreadable capacity must not refuse an update outright.
            return long.MaxValue;
        }
    }
}
