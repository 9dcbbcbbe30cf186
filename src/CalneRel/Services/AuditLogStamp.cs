using CalneRel.Core.Audit;
using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// Produces the chained MimeNia audit hash for one audit row.
/// </summary>
public static class AuditLogStamp
{
    /// <summary>
    /// Stamp a row with the canonical hash before it is persisted.
    /// </summary>
    public static void Stamp(FiscalAuditLog log)
    {
        ArgumentNullException.ThrowIfNull(log);

        // Version 3 is set before hashing because Expected refuses any row not on hash version 3;
        // the chain version and sequence must already be set by the caller, or Expected throws.
        log.HashVersion = 3;
        log.HashValue = Expected(log);
    }

    /// <summary>
    /// The hash a row must carry, computed from its current chain position and
    /// content.
    /// </summary>
    /// <exception cref="NotSupportedException">
    /// Thrown when the row has no chain position or is not on hash and chain version 3.
    /// </exception>
    public static string Expected(FiscalAuditLog log)
    {
        ArgumentNullException.ThrowIfNull(log);

        // A missing version counts as 0 here, so rows without explicit version 3 on both hash and
        // chain are rejected rather than hashed under defaults.
        if (!log.Seq.HasValue || log.HashVersion.GetValueOrDefault() != 3
            || log.ChainVersion.GetValueOrDefault() != 3)
        {
            throw new NotSupportedException(
                "The row is not part of the canonical MimeNia audit chain.");
        }

        // A missing previous hash is hashed as the empty string, so the first row of a chain and a
        // row with a cleared link produce the same preimage.
        return FiscalAuditLogHash.ComputeChained(
            log.ChainVersion.Value,
            log.Seq.Value,
            ContentHash(log),
            log.PrevHash ?? string.Empty);
    }

    /// <summary>
    /// The content-core digest used as <c>HashValue</c> in the chain preimage.
    /// </summary>
    public static string ContentHash(FiscalAuditLog log)
    {
        ArgumentNullException.ThrowIfNull(log);

        // The content digest is always computed as version 3, whatever HashVersion the row
        // carries.
        return FiscalAuditLogHash.ComputeV3(ToHashInput(log) with
        {
            Version = 3,
        });
    }

    /// <summary>
    /// Every listed field feeds the content hash; adding or dropping one changes the hash of every
    /// row and breaks verification of rows already stored.
    /// </summary>
    private static AuditHashInput ToHashInput(FiscalAuditLog log)
    {
        return new AuditHashInput
        {
            Version = log.HashVersion ?? 3,
            LogType = log.LogType,
            TimestampTicks = log.Timestamp.Ticks,
            Details = log.Details,
            UserId = log.UserId,
            Username = log.Username,
            TransactionNumber = log.TransactionNumber,
            Amount = log.Amount,
            FiscalNumber = log.FiscalNumber,
            OperatorId = log.OperatorId,
            ErrorCode = log.ErrorCode,
            ErrorMessage = log.ErrorMessage,
            ErrorContext = log.ErrorContext,
            IpAddress = log.IpAddress,
            Success = log.Success,
            SessionId = log.SessionId,
            ModificationType = log.ModificationType,
            AffectedTable = log.AffectedTable,
            RecordId = log.RecordId,
            OldValues = log.OldValues,
            NewValues = log.NewValues,
            DeviceId = log.DeviceId,
            DeviceOperation = log.DeviceOperation,
            AdditionalData = log.AdditionalData,
        };
    }
}
