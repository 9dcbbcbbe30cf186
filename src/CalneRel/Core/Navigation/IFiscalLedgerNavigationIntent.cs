namespace CalneRel.Core.Navigation;

/// <summary>
/// Carries a NUIKF from the page that asks for a coupon's fiscal trail to the ledger page, which
/// reads it once when it appears.
/// </summary>
public interface IFiscalLedgerNavigationIntent
{
    void SetPendingNuikf(string? nuikf);

    /// <summary>Returns the pending NUIKF and clears it; null when none is pending.</summary>
    string? ConsumePendingNuikf();
}
