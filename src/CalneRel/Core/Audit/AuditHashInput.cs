/*
 * Holds the fields of one audit entry as an immutable record: every property is init-only, so
 * values are fixed once an object initializer runs, and record equality compares all of them,
 * Version included.
 */
namespace CalneRel.Core.Audit;

/// <summary>
/// Immutable v3 audit-hash transcript, including device traceability and
/// nullable operational context.
/// </summary>
public sealed record AuditHashInput
{
    /// <summary>
    /// Defaults to 3 when an initializer leaves it unset, so two otherwise identical inputs with
    /// different Version values compare unequal.
    /// </summary>
    public int Version { get; init; } = 3;

    public string LogType { get; init; }
    public long TimestampTicks { get; init; }
    public string Details { get; init; }

    public string? UserId { get; init; }
    public string? Username { get; init; }
    public string? TransactionNumber { get; init; }
    public decimal? Amount { get; init; }
    public string? FiscalNumber { get; init; }
    public string? OperatorId { get; init; }

    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorContext { get; init; }

    public string? IpAddress { get; init; }
    public bool? Success { get; init; }
    public string? SessionId { get; init; }

    public string? ModificationType { get; init; }
    public string? AffectedTable { get; init; }
    public string? RecordId { get; init; }
    public string? OldValues { get; init; }
    public string? NewValues { get; init; }

    public string? DeviceId { get; init; }
    public string? DeviceOperation { get; init; }
    public string? AdditionalData { get; init; }
}
