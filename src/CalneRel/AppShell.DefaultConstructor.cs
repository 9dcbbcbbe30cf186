/*
 * Constructs the app's MAUI shell, loading its markup-defined layout via InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace CalneRel;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
    private sealed partial class hs
    {
        public hs()
        {
        }
    }
}
