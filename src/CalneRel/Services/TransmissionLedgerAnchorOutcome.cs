/*
 * Outcomes for the transmission ledger anchor, ranging from Activated and Healthy to
 * RecoveryRequired or StoreUnavailable.
 */
using System.Text.Json;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

public enum TransmissionLedgerAnchorOutcome
{
    Activated,
    Healthy,
    PendingPromoted,
    RecoveryRequired,
    StoreUnavailable
}
