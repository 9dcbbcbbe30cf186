#nullable enable
namespace CalneRel.Services.Control;

/// <summary>
/// Wrapper for one control-service call (<see cref="IPlanetControlClient"/>). No caller in the repo
/// reads a member yet; they come with the client implementation.
/// </summary>
public sealed class ControlClientResult<T>
{
}
