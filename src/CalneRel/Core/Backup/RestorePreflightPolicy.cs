namespace CalneRel.Core.Backup;

/// <summary>Which preflight outcomes may go on to staging.</summary>
public static class RestorePreflightPolicy
{
    public static bool IsRestorable(RestoreOutcome outcome)
        => outcome is RestoreOutcome.SameDeviceDataRecovery or RestoreOutcome.NewDeviceDataMigration;
}
