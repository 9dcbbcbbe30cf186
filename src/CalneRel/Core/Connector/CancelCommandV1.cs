/*
 * Holds a CANCEL command as optional text fields plus source and operator objects, and checks it
 * by passing every envelope field, labelled "CANCEL", to a shared envelope check that adds any
 * problems to a list. The result is Ok only when that list stays empty; otherwise every collected
 * error is returned together.
 */
namespace CalneRel.Core.Connector;

public sealed record CancelCommandV1
{
    public string? SchemaVersion { get; init; }
    public string? MessageId { get; init; }
    public string? Operation { get; init; }
    public string? Currency { get; init; }
    public CommandSource? Source { get; init; }
    public CommandSource? OriginalSource { get; init; }
    public CommandOperator? Operator { get; init; }
    public string? CreatedAt { get; init; }
    public string? Reason { get; init; }
    public string? ResultMode { get; init; }
}

/// <summary>
/// Shape-only validation of a CANCEL command envelope.
/// </summary>
public sealed class CancelCommandValidator
{
    public ValidationResult Validate(CancelCommandV1? command)
    {
        // A null command fails at once with the single COMMAND_NULL error, before any field is
        // read.
        if (command is null)
        {
            return ValidationResult.Fail(new ValidationError("COMMAND_NULL", "No command supplied."));
        }

        var errors = new List<ValidationError>();
        CorrectionValidation.ValidateEnvelope("CANCEL", command.SchemaVersion, command.MessageId,
            command.CreatedAt, command.Operation, command.Currency, command.Source, command.OriginalSource,
            command.Operator, command.Reason, command.ResultMode, errors);
        return errors.Count == 0 ? ValidationResult.Ok() : ValidationResult.Fail(errors);
    }
}
