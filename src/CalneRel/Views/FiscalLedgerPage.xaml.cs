using CalneRel.ViewModels;

namespace CalneRel.Views;

/// <summary>Fiscalization ledger.</summary>
public partial class FiscalLedgerPage : ContentPage
{
    /// <summary>
    /// Made without arguments, the page takes its view model and navigation intent from the app's
    /// services, as the two-argument constructor receives them.
    /// </summary>
    public FiscalLedgerPage()
        : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<FiscalLedgerViewModel>(),
            Application.Current.Handler.MauiContext.Services.GetRequiredService<CalneRel.Core.Navigation.IFiscalLedgerNavigationIntent>())
    {
    }
}
