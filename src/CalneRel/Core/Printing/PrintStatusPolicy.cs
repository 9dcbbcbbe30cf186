namespace CalneRel.Core.Printing;

/// <summary>
/// When a document may be stamped Printed.
///
/// Only a print that succeeded, and is not a reprint, marks a document
/// Printed.
/// </summary>
public static class PrintStatusPolicy
{
    /// <summary>
    /// The status text written on a document once it counts as printed.
    /// </summary>
    public const string Printed = "Printed";

    /// <summary>
    /// A failed print or any reprint leaves the status unchanged.
    /// </summary>
    public static bool ShouldMarkPrinted(bool printSucceeded, bool isReprint)
        => printSucceeded && !isReprint;
}
