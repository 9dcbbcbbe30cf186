/*
 * Welcome screen code-behind: each button handler sends the shell to an absolute route (sign-up,
 * inspector access or backup recovery), and a failed navigation is caught and ignored, so the page
 * stays shown.
 */
namespace CalneRel.Views;

public partial class WelcomePage : ContentPage
{
	public WelcomePage()
	{
		InitializeComponent();
	}

	private async void OnStartSetupClicked(object sender, EventArgs e)
	{
		try
		{
			await Shell.Current.GoToAsync("//SignUpPage");
		}
		catch (Exception)
		{
		}
	}

	private async void OnAtkAuditAccessClicked(object sender, EventArgs e)
	{
		try
		{
			await Shell.Current.GoToAsync("//AtkInspectorAccessPage");
		}
		catch (Exception)
		{
		}
	}

	private async void OnRestoreBackupClicked(object sender, EventArgs e)
	{
		try
		{
			await Shell.Current.GoToAsync("//StartupRecoveryPage");
		}
		catch (Exception)
		{
		}
	}
}
