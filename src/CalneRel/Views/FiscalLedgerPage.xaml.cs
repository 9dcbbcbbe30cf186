using CalneRel.ViewModels;

namespace CalneRel.Views;

/// <summary>Fiscalization ledger.</summary>
public partial class FiscalLedgerPage : ContentPage
{
    /// <summary>
    /// Bindings resolve only after a caller assigns BindingContext; not set here.
    /// </summary>
    public FiscalLedgerPage()
    {
        InitializeComponent();
    }
}
