/*
 * A MAUI content view whose visual content comes from its paired XAML.
 */
using Microsoft.Maui.Controls;

namespace CalneRel.Controls;

public partial class SetupReadinessPanel : ContentView
{
    public SetupReadinessPanel()
    {
        // Loads the XAML layout; without this call the view shows none of its declared content.
        InitializeComponent();
    }
}
