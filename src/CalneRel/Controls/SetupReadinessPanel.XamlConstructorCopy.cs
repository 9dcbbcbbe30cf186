/*
 * Builds the SetupReadinessPanel view by loading its XAML-defined layout when constructed.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Converters;
using Microsoft.Maui.Layouts;

namespace CalneRel.Controls;

public partial class SetupReadinessPanel : ContentView
{
	public SetupReadinessPanel()
	{
		// Loads the XAML children; they cannot be used before this call.
		InitializeComponent();
	}
}
