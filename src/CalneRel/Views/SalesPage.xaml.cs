/*
 * Sales page whose bindings resolve against the injected view model.
 */
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class SalesPage : ContentPage
{
    public SalesPage(SalesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
