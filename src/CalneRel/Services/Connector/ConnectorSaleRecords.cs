/*
 * Records that pair a transaction with its item lines, and that hold a correction's fiscal
 * disposition, message and optional correction transaction.
 */
using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public sealed record ConnectorTransactionWithItems(Transaction Transaction, IReadOnlyList<TransactionItem> Items);

public sealed record ConnectorCorrectionFiscalResult(
    ConnectorFiscalDisposition Disposition,
    string Message,
    Transaction? Correction);
