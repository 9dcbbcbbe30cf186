/*
 * Page that builds its XAML content and binds it to the view model passed to its constructor.
 */
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class NewTransactionPage : ContentPage
{
    public NewTransactionPage(NewTransactionViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
