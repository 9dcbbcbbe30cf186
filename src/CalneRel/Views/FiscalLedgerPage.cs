/*
 * Binds the fiscal ledger view model to the page, then each time the page appears sets its filter
 * from the navigation intent and reloads, and releases its rows when the page disappears.
 */
using Microsoft.Maui.Controls;
using System;
using CalneRel.ViewModels;
using CalneRel.Core.Navigation;
using System.Threading.Tasks;

namespace CalneRel.Views;

public partial class FiscalLedgerPage : ContentPage
{
    private readonly FiscalLedgerViewModel _vm;
    private readonly IFiscalLedgerNavigationIntent _intent;

    public FiscalLedgerPage(FiscalLedgerViewModel viewModel, IFiscalLedgerNavigationIntent intent)
    {
        InitializeComponent();
        
        _vm = viewModel;
        _intent = intent;

        BindingContext = _vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Set before LoadAsync so the load runs with this filter.
        _vm.FilterNuikf = _intent.ConsumePendingNuikf();
        
        // Yields so OnAppearing returns to its caller before loading starts.
        await Task.Yield();
        
        await _vm.LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.ReleaseRows();
    }
}
