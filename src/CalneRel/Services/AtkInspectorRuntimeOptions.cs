namespace CalneRel.Services;

/// <summary>
/// Runtime options for the ATK inspector verifier; configured only when the
/// verifier is usable.
/// </summary>
public sealed class AtkInspectorRuntimeOptions
{
    public string Verifier { get; set; } = "";
    /// <summary>
    /// Recomputed on every read, so changing Verifier takes effect at once.
    /// </summary>
    public bool IsConfigured => Core.Audit.AtkInspectorVerifier.IsUsable(Verifier);
}
