using Microsoft.Maui.Controls;
using CalneRel.Models;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class TransactionsPage : ContentPage
{
}
