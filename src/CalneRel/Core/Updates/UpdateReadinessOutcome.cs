namespace CalneRel.Core.Updates;

/// <summary>Why an installation may or may not be replaced; see <see cref="UpdateReadinessPolicy"/>.</summary>
public enum UpdateReadinessOutcome
{
    Ready,
    CouponsAwaitingTransmission,
    CouponsAwaitingReconciliation,
    LedgerChainBroken,
    TillBusy,
    BackupRequired,
    PlatformCannotInstall,
    InsufficientDiskSpace,
}
