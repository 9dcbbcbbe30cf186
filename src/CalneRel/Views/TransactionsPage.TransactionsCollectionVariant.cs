/*
 * Gives the page a transaction list that raises change notifications as items are added or
 * removed.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Signing;

namespace CalneRel.Views;

public partial class TransactionsPage : ContentPage
{
    /// <summary>
    /// Get-only and created once, so bindings keep this one instance and see its item changes.
    /// </summary>
    public ObservableCollection<Transaction> Transactions { get; } = new();
}
