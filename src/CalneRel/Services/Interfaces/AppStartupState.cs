namespace CalneRel.Services.Interfaces;

/// <summary>
/// Where startup goes (<see cref="IAuthenticationService.EvaluateStartupStateAsync"/>): on to the
/// normal start, to first-run setup, or to the database-unavailable screen.
/// </summary>
public enum AppStartupState
{
    Ready,
    NeedsInitialSetup,
    DatabaseUnavailable,
}
