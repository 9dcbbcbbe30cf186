namespace CalneRel.Core.Identity;

/// <summary>The installation identity states <see cref="InstallationIdentityPolicy.Evaluate(string?, string?, bool)"/> resolves to.</summary>
public enum InstallationIdentityState
{
    Absent,
    RegistrationMissingKeyPresent,
    BootstrapInterrupted,
    Broken,
    KeyMissing,
    Ready,
    RebindMigrationRequired,
}
