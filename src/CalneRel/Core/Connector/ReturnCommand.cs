/*
 * Defines the version-1 return command and its lines, and validates a command into a
 * ValidationResult. A null command fails at once with a single error. Otherwise every error is
 * gathered instead of stopping at the first one. The shared envelope checks run for the RETURN
 * operation, then the lines must exist, each original line id must be present and unique, and each
 * returned quantity must be valid. Each line error carries a path such as
 * lines[2].returnedQuantity.
 */
namespace CalneRel.Core.Connector;

public sealed record ReturnCommandV1
{
    public string SchemaVersion { get; init; }

    public string MessageId { get; init; }

    public string Operation { get; init; }

    public string Currency { get; init; }

    public CommandSource Source { get; init; }

    public CommandSource OriginalSource { get; init; }

    public CommandOperator Operator { get; init; }

    public string CreatedAt { get; init; }

    public string Reason { get; init; }

    public IReadOnlyList<ReturnLineV1> Lines { get; init; }

    public string ResultMode { get; init; }
}

public sealed record ReturnLineV1
{
    public string OriginalLineId { get; init; }

    public string ReturnedQuantity { get; init; }
}

public sealed class ReturnCommandValidator
{
    public ValidationResult Validate(ReturnCommandV1 command)
    {
        if (command is null)
            return ValidationResult.Fail(new ValidationError(
                "COMMAND_NULL", "No command supplied."));
        var errors = new List<ValidationError>();
        CorrectionValidation.ValidateEnvelope(
            "RETURN",
            command.SchemaVersion,
            command.MessageId,
            command.CreatedAt,
            command.Operation,
            command.Currency,
            command.Source,
            command.OriginalSource,
            command.Operator,
            command.Reason,
            command.ResultMode,
            errors);
        IReadOnlyList<ReturnLineV1>? lines = command.Lines;
        if (lines is null || lines.Count <= 0)
        {
            errors.Add(new ValidationError(
                "RETURN_LINES_EMPTY",
                "at least one return line is required.",
                "lines"));
        }
        else
        {
            // Ids are compared in their canonical text form using ordinal comparison. Blank ids
            // never enter the set, so several blank ids each report as missing rather than
            // duplicated. With ids L1 and L1, the second line gets RETURN_LINE_DUPLICATE.
            var originalLineIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < command.Lines.Count; i++)
            {
                ReturnLineV1 line = command.Lines[i];
                string path = $"lines[{i}]";
                if (CorrectionValidation.IsBlank(line?.OriginalLineId))
                {
                    errors.Add(new ValidationError(
                        "RETURN_LINE_ORIGINAL_ID_MISSING",
                        "originalLineId is required.",
                        $"{path}.originalLineId"));
                }
                else if (!originalLineIds.Add(CanonicalEncoding.Text(line.OriginalLineId)))
                {
                    errors.Add(new ValidationError(
                        "RETURN_LINE_DUPLICATE",
                        $"originalLineId '{line.OriginalLineId}' is duplicated within the command.",
                        $"{path}.originalLineId"));
                }
                // Runs even after an id error and for a null line, so one line can produce two
                // errors.
                CorrectionValidation.ValidateReturnQuantity(
                    line?.ReturnedQuantity, $"{path}.returnedQuantity", errors);
            }
        }
        // Ok only when no check, the envelope checks included, added an error.
        return errors.Count == 0 ? ValidationResult.Ok() : ValidationResult.Fail(errors);
    }
}
