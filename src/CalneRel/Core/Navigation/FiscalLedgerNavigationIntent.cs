namespace CalneRel.Core.Navigation;

/// <summary>Registered as a singleton, so the value set before navigating is the one the ledger page reads.</summary>
public sealed class FiscalLedgerNavigationIntent : IFiscalLedgerNavigationIntent
{
    private string? _pending;

    public void SetPendingNuikf(string? nuikf) =>
        _pending = string.IsNullOrWhiteSpace(nuikf) ? null : nuikf.Trim();

    public string? ConsumePendingNuikf() => Interlocked.Exchange(ref _pending, null);
}
