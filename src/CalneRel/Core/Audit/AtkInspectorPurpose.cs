namespace CalneRel.Core.Audit;

/// <summary>
/// The inspector's identification form: inspector name, official badge number, supervising
/// institution, control number and written purpose (50 to 200 characters) must be valid before
/// the session starts.
/// </summary>
public sealed class AtkInspectorPurpose
{
    /// <summary>Written purpose, at least 50 characters.</summary>
    public const int PurposeMinimum = 50;

    /// <summary>Field limits (Purpose ≤200, EmployeeId ≤32, InspectorName ≤120,
    /// Institution ≤160, ControlNumber ≤64).</summary>
    public const int PurposeMaximum = 200;
    /// <summary>
    /// Lengths are checked on the trimmed value, but the character checks run on the untrimmed
    /// value, so surrounding spaces in EmployeeId or ControlNumber fail as non-alphanumeric.
    /// </summary>
    public const int EmployeeIdMaximum = 32;
    public const int InspectorNameMaximum = 120;
    public const int InstitutionMaximum = 160;
    public const int ControlNumberMaximum = 64;

    public string InspectorName { get; set; } = "";
    /// <summary>The official badge number (letters, digits and hyphens).</summary>
    public string EmployeeId { get; set; } = "";
    /// <summary>The supervising institution.</summary>
    public string Institution { get; set; } = "";
    /// <summary>The control number (letters, digits and hyphens).</summary>
    public string ControlNumber { get; set; } = "";
    public string Purpose { get; set; } = "";

    private static bool IsBadgeCharacter(char c) => char.IsLetterOrDigit(c) || c == '-';

    /// <summary>Returns (valid, machine error code). code is null when valid.</summary>
    public (bool Ok, string? Code) Validate()
    {
        if (string.IsNullOrWhiteSpace(InspectorName))
        {
            return (false, "inspector.name_required");
        }
        if (InspectorName.Trim().Length > InspectorNameMaximum)
        {
            return (false, "inspector.name_length");
        }
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
        if (string.IsNullOrWhiteSpace(EmployeeId) || !EmployeeId.All(IsBadgeCharacter))
        {
            return (false, "inspector.employee_id_alphanumeric");
        }
        if (EmployeeId.Trim().Length > EmployeeIdMaximum)
        {
            return (false, "inspector.employee_id_length");
        }
        if (string.IsNullOrWhiteSpace(Institution))
        {
            return (false, "inspector.institution_required");
        }
        if (Institution.Trim().Length > InstitutionMaximum)
        {
            return (false, "inspector.institution_length");
        }
        if (string.IsNullOrWhiteSpace(ControlNumber) || !ControlNumber.All(c => char.IsLetterOrDigit(c) || c == '-'))
        {
            return (false, "inspector.control_number_alphanumeric");
        }
        if (ControlNumber.Trim().Length > ControlNumberMaximum)
        {
            return (false, "inspector.control_number_length");
        }

        // A null Purpose counts as empty. Length is measured after trimming, so 48 characters
        // padded with spaces still fail.
        var text = (Purpose ?? "").Trim();
        // Both bounds are inclusive: 50 and 200 characters pass, 49 and 201 fail.
        if (text.Length < PurposeMinimum || text.Length > PurposeMaximum)
        {
            return (false, "inspector.purpose_length");
        }

        return (true, null);
    }
}
