using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Data;
using CalneRel.Models;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class ReportsPage : ContentPage
{
}
