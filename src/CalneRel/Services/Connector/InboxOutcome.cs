/*
 * Names the three results of checking an inbox message: new, replay or conflict.
 */
#nullable enable
namespace CalneRel.Services.Connector;

public enum InboxOutcome
{
    New,
    Replay,
    Conflict,
}
