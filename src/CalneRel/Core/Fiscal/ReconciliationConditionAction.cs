namespace CalneRel.Core.Fiscal;

/// <summary>What to do with the reconciliation-pending condition; see <see cref="ReconciliationConditionPolicy"/>.</summary>
public enum ReconciliationConditionAction
{
    Leave,
    Open,
    Close,
}
