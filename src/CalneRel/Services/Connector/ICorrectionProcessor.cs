using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using SQLite;

namespace CalneRel.Services.Connector;

/// <summary>
/// Durable acceptance boundary for ORIGINAL-linked returns and whole-receipt
/// cancellations. Acceptance only records the intent and original binding; all
/// fiscal-device/audit work happens after the inbox row is claimed.
/// </summary>
public interface ICorrectionProcessor
{
    /// <summary>
    /// There is one overload per command type. Both only record the intent; fiscal work waits for
    /// ProcessPendingAsync on the claimed row.
    /// </summary>
    Task<ConnectorAcceptResult> AcceptAsync(
        ReturnCommandV1 command,
        string referenceDataVersion,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    Task<ConnectorAcceptResult> AcceptAsync(
        CancelCommandV1 command,
        string referenceDataVersion,
        DateTime receivedAtUtc,
        ConnectorDelivery delivery,
        CancellationToken ct = default);

    /// <summary>
    /// Processing works by inbox id, so only rows that were already accepted can be driven forward.
    /// </summary>
    Task<ConnectorProcessResult> ProcessPendingAsync(int inboxId, CancellationToken ct = default);
}
