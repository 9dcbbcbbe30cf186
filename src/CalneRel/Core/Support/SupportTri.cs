namespace CalneRel.Core.Support;

/// <summary>Tri-state truth labels for diagnostics: anything unmeasured is "unknown", never implied-true.</summary>
public static class SupportTri
{
    public const string True = "true";
    public const string False = "false";
    public const string Unknown = "unknown";

    /// <summary>
    /// Null maps to "unknown" before the value is read, so a missing measurement never prints as
    /// "false".
    /// </summary>
    public static string Of(bool? b) => b is null ? Unknown : (b.Value ? True : False);
}
