namespace CalneRel.Core.Startup;

/// <summary>What kind of startup failure this is (<see cref="StartupFailureClassifier.Classify"/>).</summary>
public enum StartupFailureKind
{
    FirstRun,
    StorageUnavailable,
    DatabaseUnreadable,
    DatabaseBusy,
}
