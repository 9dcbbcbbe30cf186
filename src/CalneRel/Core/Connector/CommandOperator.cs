/*
 * Immutable record holding an operator's identifier and display name, settable only at
 * initialization.
 */
namespace CalneRel.Core.Connector;

public sealed record CommandOperator
{
    public string Id { get; init; }
    public string DisplayName { get; init; }
}
