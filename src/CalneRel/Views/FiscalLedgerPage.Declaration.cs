using Microsoft.Maui.Graphics;
using CalneRel.Services;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class FiscalLedgerPage : ContentPage
{
}
