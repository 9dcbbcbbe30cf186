namespace CalneRel.Services.Support;

/// <summary>
/// Entries are kept to note-5 vocabulary, so the whole log can go into a bundle.
/// </summary>
public interface ISupportEventLog
{
    /// <summary>
    /// Flat record for a phase that was not bracketed with Step.
    /// </summary>
    void Record(string component, string phase, string outcome, string? code = null,
        long? durationMs = null, string? correlationId = null, string? fingerprint = null);

    /// <summary>Brackets a phase; an undisposed step reads as DidNotComplete and says so.</summary>
    ISupportStep Step(string component, string phase, string? correlationId = null);

    /// <summary>The log as it may legally leave the device — note-5 content only, and the whole window.</summary>
    byte[] ReadForBundle();
}
