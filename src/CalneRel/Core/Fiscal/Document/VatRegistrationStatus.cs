namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The seller's VAT registration state as EVIDENCED by the configured VAT number.
/// This state is derived from the number itself; <see cref="Registered"/> means ONLY
/// "a structurally valid number is configured for issuance".
/// </summary>
public enum VatRegistrationState
{
    /// <summary>No VAT number is configured.</summary>
    NotRegistered,

    /// <summary>
    /// A non-blank number is configured but its shape is wrong (ambiguous whitespace or an
    /// unexpected format). Named distinctly so a corrector sees WHY configuration is
    /// incomplete instead of a bare blocking status.
    /// </summary>
    Malformed,

    /// <summary>A structurally valid VAT number is configured for issuance.</summary>
    Registered,
}

/// <summary>
/// Pure mapping from the configured VAT number to <see cref="VatRegistrationState"/>.
/// </summary>
public static class VatRegistrationStatus
{
    /// <summary>
    /// Follows the same order as the policy: undeclared comes first, then shape.
    /// </summary>
    public static VatRegistrationState Of(string? vatNumber)
    {
        // An undeclared number maps to NotRegistered before any shape check, so Malformed only
        // ever describes a declared number.
        if (!VatNumberPolicy.IsDeclared(vatNumber))
        {
            return VatRegistrationState.NotRegistered;
        }

        // Registered depends on shape alone; nothing here confirms that the number is actually
        // registered.
        return VatNumberPolicy.HasRequiredShape(vatNumber)
            ? VatRegistrationState.Registered
            : VatRegistrationState.Malformed;
    }

    /// <summary>
    /// Stable coded message key ("VatState" + the state's EXACT invariant name) the terminal
    /// maps to localized operator text.
    /// </summary>
    public static string MessageKey(VatRegistrationState state) => state switch
    {
        VatRegistrationState.Registered => "VatStateRegistered",
        VatRegistrationState.Malformed => "VatStateMalformed",
        _ => "VatStateNotRegistered",
    };
}
