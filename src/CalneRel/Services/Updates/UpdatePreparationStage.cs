/*
 * Update preparation stages, numbered zero to four, ending in either ready or rolled back.
 */
namespace CalneRel.Services.Updates;

public enum UpdatePreparationStage
{
    TakingGate = 0,
    WaitingForActiveWork = 1,
    StoppingIntake = 2,
    Ready = 3,
    RolledBack = 4
}
