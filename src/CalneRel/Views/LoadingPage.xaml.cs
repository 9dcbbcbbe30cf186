/*
 * Code-behind for a content page whose whole layout comes from XAML.
 */
namespace CalneRel.Views;

public partial class LoadingPage : ContentPage
{
	public LoadingPage()
	{
		// Builds the controls declared in the paired XAML markup.
		InitializeComponent();
	}
}
