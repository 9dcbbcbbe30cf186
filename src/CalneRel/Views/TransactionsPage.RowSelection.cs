using Microsoft.Maui.Controls;
using CalneRel.Models;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class TransactionsPage : ContentPage
{
    /// <summary>A tapped row offers its actions.</summary>
    private async void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not Models.Database.Transaction row) return;
        // Clearing the selection lets the same row be tapped again; the empty selection this raises
        // is ignored above.
        TransactionsList.SelectedItem = null;
        try
        {
            await ((ViewModels.TransactionsViewModel)BindingContext).ShowRowActionsAsync(row);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Transactions] row action failed: {ex.Message}");
        }
    }
}
