using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// The facts an update-readiness verdict is computed from. Kept as a plain
/// record — and the policy below as a pure function — so that the rule set is
/// verifiable without a MAUI host, a fiscal printer, or a disk: every gate is
/// reachable from a constructed instance.
///
/// None of these are "safe defaults". The caller must supply the real
/// observations; the policy never invents one. Every fact that is not
/// itself "blocked" must arrive proven true. An update-safety facts builder must
/// fail closed when its verification cannot be completed.
///
/// <c>LastVerifiedBackupUtc</c> and <c>LastCouponIssuedUtc</c> record that a
/// backup was verified or a coupon issued — never what a backup contained.
/// </summary>
public sealed record UpdateReadinessFacts
{
    /// <summary>
    /// Coupons whose send is recorded but not confirmed by the host.
    /// Replacing the build while one is still in flight risks a second fiscal
    /// operation running against the same sequence range.
    /// </summary>
    public required int CouponsNotSent { get; init; }

    /// <summary>
    /// Coupons that were sent but whose outcome the host never confirmed.
    /// The count, and nothing about why.
    /// </summary>
    public required int CouponsUnconfirmed { get; init; }

    /// <summary>
    /// The fiscal ledger hash chain verifies end to end. A broken chain is not
    /// a transient state to rate as "not ready": it is an integrity finding,
    /// and the screen says so rather than offering an install.
    /// </summary>
    public required bool LedgerChainIntact { get; init; }

    /// <summary>
    /// A counter read against the printer is running right now.
    /// </summary>
    public required bool FiscalOperationInProgress { get; init; }

    /// <summary>
    /// When a backup was last verified, if ever. "Verified" is the whole
    /// point — a backup file that was written but never checked back is not
    /// a basis for replacing the only copy of the database.
    /// </summary>
    public DateTime? LastVerifiedBackupUtc { get; init; }

    /// <summary>
    /// Last time a coupon was issued, for "a coupon has been issued since the
    /// last verified backup". Nothing about the coupon itself is recorded.
    /// </summary>
    public DateTime? LastCouponIssuedUtc { get; init; }

    /// <summary>
    /// Free bytes on the volume the upgrade would unpack into.
    /// </summary>
    public required long FreeDiskBytes { get; init; }

    /// <summary>
    /// Bytes the staged update requires. Supplied by the caller rather than
    /// assumed: this pass does not know the host installation's real footprint.
    /// </summary>
    public required long RequiredDiskBytes { get; init; }

    /// <summary>
    /// The running platform can install an update at all. False here states
    /// that once instead of letting each screen rediscover it.
    /// </summary>
    public required bool PlatformCanInstall { get; init; }
}
