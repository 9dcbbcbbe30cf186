namespace CalneRel.Services.Connector;

/// <summary>
/// Resource keys for the title, explanation and action text of a connector problem.
/// </summary>
/// <remarks>
/// The keys are composed from a fixed slug per known error code; unknown codes share
/// the <c>Unknown</c> slug. The producer's error code itself never becomes part of a key.
/// </remarks>
public readonly record struct ConnectorProblemGuidance(string TitleKey, string ExplanationKey, string ActionKey);


public static class ConnectorProblemCatalog
{
    /// <summary>
    /// RAW sales-outcome token: the invoice was sent but its outcome was not confirmed.
    /// Categorized as manual review.
    /// </summary>
    public const string SentUnconfirmedToken = "SENT_UNCONFIRMED";

    /// <summary>RAW sales-outcome token: the invoice was not sent.</summary>
    public const string NotSentToken = "NOT_SENT";

    /// <summary>
    /// Maps an error code (case- and whitespace-insensitive) to its problem category.
    /// Unrecognized codes map to <see cref="ConnectorProblemCategory.Unknown"/>.
    /// </summary>
    public static ConnectorProblemCategory Categorize(string key)
    {
        // Keys are trimmed and upper-cased first, so " atk_rejected " matches; null and empty both
        // fall to Unknown.
        return Normalize(key) switch
        {
            // REJECTED sales outcome.
            "ATK_REJECTED" or "ORIGINAL_NOT_OWNED_HERE" => ConnectorProblemCategory.Rejected,
            // RETRYABLE: stable reachable transient codes.
            "CONNECTOR_PROCESSING_FAILED"
                or "LICENSE_BLOCKED" or "FISCAL_CONFIG_BLOCKED"
                or "ISSUANCE_CLOCK_DRIFT" or "ISSUANCE_TIMEZONE_UNAVAILABLE" => ConnectorProblemCategory.Retryable,
            // MANUAL REVIEW: the outcome of a sent invoice is not confirmed.
            SentUnconfirmedToken => ConnectorProblemCategory.ManualReview,
            // NOT SENT.
            NotSentToken => ConnectorProblemCategory.Offline,
            // MALFORMED: the wire artifact itself failed a structural check.
            "JSON_INVALID" or "INVALID_FILE_NAME" or "INVALID_FILE_SIZE"
                or "MESSAGE_ID_FILE_MISMATCH" or "COMMAND_VALIDATION_FAILED" or "INBOX_ACCEPT_FAILED" => ConnectorProblemCategory.Malformed,
            // CONFLICT: duplicate delivery or an idempotency clash.
            "DUPLICATE_DELIVERY_FILE" or "IDEMPOTENCY_CONFLICT" => ConnectorProblemCategory.Conflict,
            _ => ConnectorProblemCategory.Unknown,
        };
    }

    /// <summary>
    /// Whether resending the SAME invoice to this connector is the correct response — true ONLY for
    /// the <see cref="ConnectorProblemCategory.Retryable"/> category.
    /// </summary>
    public static bool IsSafeToRetry(ConnectorProblemCategory category) => category == ConnectorProblemCategory.Retryable;

    /// <summary>
    /// These four codes are a subset of the retryable ones; connector processing failure is
    /// retryable but not a preflight refusal. Keep both lists aligned with Categorize.
    /// </summary>
    public static bool IsPreflightRefusal(string code) => Normalize(code) switch
    {
        "LICENSE_BLOCKED" or "FISCAL_CONFIG_BLOCKED" or "ISSUANCE_CLOCK_DRIFT" or "ISSUANCE_TIMEZONE_UNAVAILABLE" => true,
        _ => false
    };

    /// <summary>
    /// Per-code display copy resolved via the closed-code → resource-key rule. Unknown codes map to
    /// <c>Unknown</c>, which carries the single reserved generic copy.
    /// </summary>
    public static ConnectorProblemGuidance Guidance(string key)
    {
        // Every code listed here must also be listed in Categorize, otherwise a code could get its
        // own text yet be categorized as Unknown.
        var code = Normalize(key);
        string name = code switch
        {
            "ATK_REJECTED" => "AtkRejected",
            "ORIGINAL_NOT_OWNED_HERE" => "OriginalNotOwnedHere",
            "CONNECTOR_PROCESSING_FAILED" => "ProcessingFailed",
            "LICENSE_BLOCKED" => "LicenseBlocked",
            "FISCAL_CONFIG_BLOCKED" => "ConfigBlocked",
            "ISSUANCE_CLOCK_DRIFT" => "ClockDrift",
            "ISSUANCE_TIMEZONE_UNAVAILABLE" => "TimezoneUnavailable",
            SentUnconfirmedToken => "SentUnconfirmed",
            NotSentToken => "NotSent",
            "JSON_INVALID" => "JsonInvalid",
            "INVALID_FILE_NAME" => "InvalidFileName",
            "INVALID_FILE_SIZE" => "InvalidFileSize",
            "MESSAGE_ID_FILE_MISMATCH" => "MessageIdMismatch",
            "COMMAND_VALIDATION_FAILED" => "ValidationFailed",
            "INBOX_ACCEPT_FAILED" => "InboxAcceptFailed",
            "DUPLICATE_DELIVERY_FILE" => "DuplicateDeliveryFile",
            "IDEMPOTENCY_CONFLICT" => "IdempotencyConflict",
            _ => "Unknown",
        };
        // Example: " isSuance_clock_drift" yields ConnectorProblemClockDriftTitle,
        // ConnectorProblemClockDriftBody and ConnectorProblemClockDriftAction; every key set needs
        // all three resources.
        return new ConnectorProblemGuidance($"ConnectorProblem{name}Title", $"ConnectorProblem{name}Body", $"ConnectorProblem{name}Action");
    }

    /// <summary>
    /// ToUpperInvariant keeps matching independent of the current culture, so codes compare the
    /// same on every machine.
    /// </summary>
    private static string Normalize(string key) => (key ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Declared stable retryable codes — the only values a client is told are safe to resend.
    /// Deliberately excludes <see cref="SentUnconfirmedToken"/>.
    /// </summary>
    public static IReadOnlyList<string> RetryableErrorCodes { get; } =
        ["CONNECTOR_PROCESSING_FAILED", "LICENSE_BLOCKED", "FISCAL_CONFIG_BLOCKED",
         "ISSUANCE_CLOCK_DRIFT", "ISSUANCE_TIMEZONE_UNAVAILABLE"];

}
