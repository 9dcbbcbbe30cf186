/*
 * Resource dictionary whose entries come from its paired XAML markup.
 */
using Microsoft.Maui.Controls;

namespace CalneRel.Resources.Styles
{
    public partial class ThemeDark : ResourceDictionary
    {
        public ThemeDark()
        {
            // Loads the XAML-declared entries; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
