/*
 * A MAUI content view whose markup is loaded by its constructor.
 */
using Microsoft.Maui.Controls;

#nullable disable
namespace CalneRel.Views;

public partial class SettingsErrorBanner : ContentView
{
  /// <summary>
  /// Without InitializeComponent, none of the XAML-declared elements would exist.
  /// </summary>
  public SettingsErrorBanner() => this.InitializeComponent();
}
