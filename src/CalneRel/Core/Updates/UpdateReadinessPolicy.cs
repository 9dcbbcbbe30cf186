using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// Pure decision function for <see cref="UpdateReadiness"/>. No clocks, no
/// services, no IO.
///
/// Evaluated in a fixed order so a screen can name exactly one reason: the
/// first failing gate is the reason shown. The order is deliberate — fiscal
/// obligations are listed before a backup, because "backup this copy" is not
/// an answer while coupons from this copy are still awaiting confirmation.
/// </summary>
public static class UpdateReadinessPolicy
{
    public static UpdateReadiness Evaluate(UpdateReadinessFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Unsent coupons are checked before unconfirmed ones, so with 3 unsent and 2 unconfirmed
        // the count shown is 3.
        if (facts.CouponsNotSent > 0)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.CouponsAwaitingTransmission,
                "update.coupons_awaiting_transmission",
                facts.CouponsNotSent);
        }

        if (facts.CouponsUnconfirmed > 0)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.CouponsAwaitingReconciliation,
                "update.coupons_awaiting_reconciliation",
                facts.CouponsUnconfirmed);
        }

        // A broken chain outranks a busy till, so waiting for the printer never hides an integrity
        // finding.
        if (!facts.LedgerChainIntact)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.LedgerChainBroken,
                "update.ledger_chain_broken");
        }

        if (facts.FiscalOperationInProgress)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.TillBusy,
                "update.till_busy");
        }

        // Backup comes after the fiscal checks but before the platform and disk checks, so a fresh
        // backup is asked for even on a device that cannot install.
        if (RequiresBackup(facts))
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.BackupRequired,
                "update.backup_required");
        }

        if (!facts.PlatformCanInstall)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.PlatformCannotInstall,
                "update.platform_cannot_install");
        }

        // Equal byte counts pass: 500 free against 500 required is enough.
        if (facts.FreeDiskBytes < facts.RequiredDiskBytes)
        {
            return UpdateReadiness.Blocked(
                UpdateReadinessOutcome.InsufficientDiskSpace,
                "update.insufficient_disk_space");
        }

        return UpdateReadiness.ReadyNow();
    }

    private static bool RequiresBackup(UpdateReadinessFacts facts)
    {
        // No verified backup at all always demands one, whatever the coupon history.
        if (facts.LastVerifiedBackupUtc is not { } backup)
        {
            return true;
        }

        // A verified backup with no coupon ever issued needs no new backup.
        if (facts.LastCouponIssuedUtc is not { } lastCoupon)
        {
            return false;
        }

        // A strict comparison: a coupon issued at the same instant a backup
        // was verified is not evidence that the backup is stale.
        return lastCoupon > backup;
    }
}
