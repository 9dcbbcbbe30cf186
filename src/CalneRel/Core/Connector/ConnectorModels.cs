namespace CalneRel.Core.Connector;

/// <summary>Outcome of a static (offline) schema and semantic check; <see cref="ValidationError.Code"/> is protocol.</summary>
public sealed record ValidationError(string Code, string Message, string? Path = null);

/// <summary>Valid when <see cref="Errors"/> is empty.</summary>
public sealed record ValidationResult
{
    /// <summary>
    /// Each call returns a new instance with an empty error list.
    /// </summary>
    public static ValidationResult Ok() => new();
    public static ValidationResult Fail(IReadOnlyList<ValidationError> errors) => new() { Errors = errors };
    public static ValidationResult Fail(ValidationError error) => Fail(new[] { error });
    public IReadOnlyList<ValidationError> Errors { get; init; } = Array.Empty<ValidationError>();
    /// <summary>
    /// Validity is derived only from the error list; there is no separate flag to keep in step.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
