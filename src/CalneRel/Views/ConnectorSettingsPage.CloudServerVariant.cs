/*
 * Fills a connector settings page from _connectorService and turns button and switch events into
 * service calls. LoadData copies ports, base URL, cloud option states and override state into the
 * controls. It ends with RefreshWsClients, which recounts clients and sets the shared
 * _isWsConnected flag. Most handlers call the service first and then LoadData, so the controls
 * show what the service reports after the change. Most handlers catch exceptions and show an alert
 * rather than letting them escape the async void method.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    /// <summary>
    /// InitializeComponent must run first, because it creates the named controls that the alignment
    /// lines and LoadData use.
    /// </summary>
    public ConnectorSettingsPage()
	{
		InitializeComponent();
		
		// Align labels to the left by default
		FooterLabel.HorizontalOptions = LayoutOptions.Start;
		FooterLabel.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Start;
		
		LoadData();
	}

	void LoadData()
	{
		// Desktop Ports
		var portConfig = _connectorService.GetConfig<DesktopPortConfig>() ?? new DesktopPortConfig();
		// When no config is stored, a new DesktopPortConfig is used, so the port fields show its
		// default values.
		TxtRestPort.Text = portConfig.RestPort.ToString();
		TxtWsPort.Text = portConfig.WebSocketPort.ToString();
		
		var baseUrl = _connectorService.GetCloudBaseUrl();
		Entry_BaseUrl.Text = baseUrl;
		
		// _isWsConnected still holds the value from the previous RefreshWsClients here; the call
		// at the end of this method recounts clients and sets this label again.
		LblWsStatus.Text = _isWsConnected ? "Connected" : "Disconnected";
		LblWsStatus.TextColor = _isWsConnected ? (Color)Application.Current.Resources["SecondaryBrush"] : (Color)Application.Current.Resources["ErrorBrush"];
		
		var isCloudEnabled = _connectorService.IsCloudConnectorEnabled();
		FooterLabel.Text = isCloudEnabled ? "Cloud connector active" : "Cloud connection disabled";

		// Cloud Options
		Entering_Toggle_SendByAgent.IsToggled = _connectorService.IsCloudOptionEnabled("SendByAgent");
		// OnCloudModeToggled writes options back under the switch's AutomationId, so reads and
		// writes refer to the same option only when those ids equal these strings.
		Entering_Toggle_FileShare.IsToggled = _connectorService.IsCloudOptionEnabled("FileShare");
		Entering_Toggle_AlexLab.IsToggled = _connectorService.IsCloudOptionEnabled("UseAlexLabTerminalSentress");
		Entering_Toggle_SecureNet.IsToggled = _connectorService.IsCloudOptionEnabled("UseSecureNet");
		
		// Cloud Override
		Entering_Toggle_CloudOverride.IsToggled = _connectorService.IsCloudOverrideEnabled();

		RefreshWsClients();
	}

	async void OnRestartServerClicked(object? sender, EventArgs e)
	{
		try 
		{
			// The button stays disabled until the finally block, so another click cannot start an
			// overlapping stop and start while this one is awaiting.
			BtnRestart.IsEnabled = false;
			BtnRestart.Text = "Restarting...";
			LblWsStatus.Text = "Restarting...";
			LblWsStatus.TextColor = (Color)Application.Current.Resources["GoldBrush"];

			await _connectorService.StopAsync();
			// StopAsync completes before the half-second pause, and only then does StartAsync
			// begin.
			await Task.Delay(500);
			await _connectorService.StartAsync();
			
			// Re-load data
			LoadData();
			
			await Shell.Current.DisplayAlert("Success", "Desktop Connector (Rest/WS) restarted on the new port.", "OK");
		}
		catch (Exception ex)
		{
			await Shell.Current.DisplayAlert("Error", "Failed to restart server: " + ex.Message, "OK");
			LblWsStatus.Text = "Error";
			LblWsStatus.TextColor = (Color)Application.Current.Resources["ErrorBrush"];
		}
		finally
		{
			// Runs on success and failure alike; RefreshWsClients then replaces the Restarting or
			// Error status text with the client-based status.
			BtnRestart.Text = "Apply & Restart All";
			BtnRestart.IsEnabled = true;
			RefreshWsClients();
		}
	}
	async void OnSaveBaseUrlAndRestartClicked(object? sender, EventArgs e)
	{
		try
		{
			await _connectorService.SaveCloudBaseUrlAndReconnectAsync(Entry_BaseUrl.Text);
			LoadData();
		}
		catch (Exception ex)
		{
			await Shell.Current.DisplayAlert(
				"Error",
				$"Failed to save base URL: {ex.Message}",
				"OK");
		}
	}

	void OnRefreshWsClientsClicked(object? sender, EventArgs e)
	{
		RefreshWsClients();
	}

	/// <summary>
	/// Does the same as the refresh button: both handlers only re-read connection info.
	/// </summary>
	void OnUpdateWsClientsClicked(object? sender, EventArgs e)
	{
		RefreshWsClients();
	}

	void RefreshWsClients()
	{
		var info = _connectorService.GetConnectionInfo();
		LblWsClients.Text = $"{info.ClientCount} clients connected";
		
		// Any client count above zero counts as connected, so 2 clients gives "2 clients
		// connected" and "Connected", while 0 gives "Disconnected".
		LblWsStatus.Text = info.ClientCount > 0 ? "Connected" : "Disconnected";
		_isWsConnected = info.ClientCount > 0;
		
		ThemeService.ApplyStatusStyle(LblWsStatus, _isWsConnected);
	}

	async void OnCloudModeToggled(object? sender, ToggledEventArgs e)
	{
		// The AutomationId is the option name passed to the service, so a switch without one is
		// ignored.
		if (sender is not Switch switchControl || switchControl.AutomationId is null)
			return;

		try
		{
			switchControl.IsEnabled = false;

			await _connectorService.SetCloudOptionEnabledAndReconnectAsync(
				switchControl.AutomationId,
				e.Value);
		}
		catch (Exception ex)
		{
			await Shell.Current.DisplayAlert(
				"Error",
				$"Failed to update cloud connector state: {ex.Message}",
				"OK");
		}
		finally
		{
			// LoadData re-reads every stored option, so the switches show the service's values
			// whether or not the update succeeded.
			switchControl.IsEnabled = true;
			LoadData(); // Refresh list
		}
	}

	async void OnCloudOverrideToggled(object? sender, ToggledEventArgs e)
	{
		try
		{
			// Toggle the override mode in settings
			await _connectorService.SetCloudOverrideEnabledAsync(e.Value);
			
			// The override is saved before this branch; when enabled, the connector start is
			// discarded rather than awaited, so the handler returns while it runs.
			if (e.Value)
			{
				// Override enabled - connector will start immediately
				FooterLabel.Text = "Cloud connector ACTIVE (manual override)";
				_ = _connectorService.StartCloudConnectorAsync();
			}
			else
			{
				// Override disabled - revert to automatic state management
				FooterLabel.Text = "Cloud connector: automatic mode";
			}
		}
		catch (Exception ex)
		{
			await Shell.Current.DisplayAlert(
				"Error",
				$"Failed to toggle cloud override: {ex.Message}",
				"OK");
		}
	}

	async void OnSaveRsaPublicKeyClicked(object? sender, EventArgs e)
	{
		// A null entry stays null and whitespace becomes empty, so both are rejected before any
		// service call.
		var key = Entry_RsaPublicKey.Text?.Trim();
		if (string.IsNullOrWhiteSpace(key))
		{
			await Shell.Current.DisplayAlert("Validation", "Enter a Base64 RSA public key.", "OK");
			return;
		}

		try
		{
			await _connectorService.SavePayloadEncryptionPublicKeyBase64Async(key);

			await Shell.Current.DisplayAlert(
				"Saved",
				"RSA public key saved. Sensitive Supabase payloads will be encrypted when ready.",
				"OK");

			LoadData();
		}
		catch (Exception ex)
		{
			await Shell.Current.DisplayAlert(
				"Error",
				$"Unable to save RSA public key: {ex.Message}",
				"OK");
		}
	}

	async void OnClearRsaPublicKeyClicked(object? sender, EventArgs e)
	{
		// The two-button DisplayAlert returns true only when Remove is chosen.
		var confirmed = await Shell.Current.DisplayAlert(
			"Remove RSA key",
			"Sensitive Supabase payloads will return to plain JSON until a key is configured again.",
			"Remove",
			"Cancel");

		if (!confirmed)
			return;

		// The entry is cleared only after the service call completes.
		await _connectorService.ClearPayloadEncryptionPublicKeyAsync();
		Entry_RsaPublicKey.Text = string.Empty;

		await Shell.Current.DisplayAlert("Removed", "RSA payload encryption key removed.", "OK");
		LoadData();
	}
}
