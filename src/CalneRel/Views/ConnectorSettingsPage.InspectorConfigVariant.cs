using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using CalneRel.Data;
using CalneRel.Models;
using CalneRel.Services;
using System.Collections.ObjectModel;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    private AtkInspectorConfig config;
    private readonly ObservableCollection<TcpConnectorProcessInfo> processes = [];
    private CancellationTokenSource? processRefreshSource;

    public ConnectorSettingsPage()
    {
        InitializeComponent();

        config = AtkInspectorConfig.Load();
        LoadConfig();
        _ = LoadMailConfigAsync();
        _ = LoadConnectorIdentityAsync();

        if (OperatingSystem.IsWindows())
        {
            _ = RefreshTcpProcessesAsync();
        }
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        SetPickerCorner(ProcessPicker, 24);
    }

    private static void SetPickerCorner(View? view, double radius)
    {
        if (view is null)
        {
            return;
        }

#if ANDROID
        if (view.Handler?.PlatformView is global::Android.Views.View platformView)
        {
            platformView.ClipToOutline = true;
            var background = new global::Android.Graphics.Drawables.GradientDrawable
            {
                Shape = global::Android.Graphics.Drawables.ShapeType.Rectangle,
                CornerRadius = global::Android.Util.TypedValue.ApplyDimension(
                    global::Android.Util.ComplexUnitType.Dip,
                    (float)radius,
                    platformView.Resources?.DisplayMetrics
                )
            };
            background.SetColor(DefaultPickerBackgroundColor.ToPlatform().ToArgb());
            platformView.Background = background;
        }
#endif
    }

    private void LoadConfig()
    {
        HostEntry.Text = config.Host;
        PortEntry.Text = config.Port.ToString();
        OutputPathEntry.Text = config.OutputPath;
        AccountActiveSwitch.IsToggled = config.Active;
        SocketPortEntry.Text = config.SocketPort.ToString();
        ApiUrlEntry.Text = config.ApiUrl ?? string.Empty;
        ConnectorIdEntry.Text = config.ConnectorId ?? string.Empty;
        DeviceIdEntry.Text = config.DeviceId ?? string.Empty;
        AndroidSdkPathEntry.Text = config.AndroidSdkPath;
        AndroidNdkPathEntry.Text = config.AndroidNdkPath;
        FlutterSdkPathEntry.Text = config.FlutterSdkPath;
        FlutterJavaHomePathEntry.Text = config.FlutterJavaHomePath;
        CargoPathEntry.Text = config.CargoPath;
        DeveloperLocationEntry.Text = config.DeveloperLocation ?? string.Empty;
        ConnectorNameEntry.Text = config.ConnectorName ?? string.Empty;
    }

    private async Task SaveConfigAsync()
    {
        if (!int.TryParse(PortEntry.Text, out var port))
        {
            StatusLabel.Text = "Port must be a valid number.";
            return;
        }

        if (!int.TryParse(SocketPortEntry.Text, out var socketPort) || socketPort is < 1 or > 65535)
        {
            StatusLabel.Text = "Socket port must be between 1 and 65535.";
            return;
        }

        var path = OutputPathEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusLabel.Text = "Output path is required.";
            return;
        }

        config = config with
        {
            Host = string.IsNullOrWhiteSpace(HostEntry.Text) ? "127.0.0.1" : HostEntry.Text.Trim(),
            Port = port,
            OutputPath = path,
            Active = AccountActiveSwitch.IsToggled,
            SocketPort = socketPort,
            ApiUrl = EmptyToNull(ApiUrlEntry.Text),
            ConnectorId = EmptyToNull(ConnectorIdEntry.Text),
            DeviceId = EmptyToNull(DeviceIdEntry.Text),
            AndroidSdkPath = EmptyToNull(AndroidSdkPathEntry.Text),
            AndroidNdkPath = EmptyToNull(AndroidNdkPathEntry.Text),
            FlutterSdkPath = EmptyToNull(FlutterSdkPathEntry.Text),
            FlutterJavaHomePath = EmptyToNull(FlutterJavaHomePathEntry.Text),
            CargoPath = EmptyToNull(CargoPathEntry.Text),
            DeveloperLocation = EmptyToNull(DeveloperLocationEntry.Text),
            ConnectorName = EmptyToNull(ConnectorNameEntry.Text)
        };
        config.Save();

        await GrpcAccountPasswordService.SaveAsync(null, config.ApiUrl, PasswordPassEntry.Text);
        await GrpcMailConfigService.SaveAsync(null, config.ApiUrl, new GrpcMailConfigService.MailConfigInput(
            config.Host,
            config.Port,
            AccountUserEntry.Text?.Trim() ?? string.Empty,
            PasswordPassEntry.Text,
            TLSHashEntry.Text,
            JWTHashEntry.Text,
            SignatureHashEntry.Text));
        await AppSettings.SaveAsync(_ => new AppSettingsData
        {
            ApiUrl = config.ApiUrl,
            OutputPath = config.OutputPath,
            SocketPort = config.SocketPort,
            AndroidSdkPath = config.AndroidSdkPath,
            AndroidNdkPath = config.AndroidNdkPath,
            FlutterSdkPath = config.FlutterSdkPath,
            FlutterJavaHomePath = config.FlutterJavaHomePath,
            CargoPath = config.CargoPath,
            DeveloperLocation = config.DeveloperLocation,
            ConnectorName = config.ConnectorName
        });
        if (config.Active)
        {
            await ConnectorService.EnsureRegisteredAtStartupAsync();
        }
        StatusLabel.Text = config.Active ? "Account settings saved to TELRADOR app and gRPC backend." : "Account is inactive; Android Studio connection was paused.";
    }

    private async Task LoadMailConfigAsync()
    {
        var config = await GrpcMailConfigService.GetAsync(ApiUrlEntry.Text);
        AccountUserEntry.Text = config.SenderUserName;
        PasswordPassEntry.Text = config.SenderPassowrd;
        TLSHashEntry.Text = config.TheTLSHash;
        JWTHashEntry.Text = config.TheJWTHash;
        SignatureHashEntry.Text = config.TheSignatureHash;
        if (!string.IsNullOrWhiteSpace(config.SenderHost))
        {
            HostEntry.Text = config.SenderHost;
            PortEntry.Text = config.SenderPort.ToString();
        }
    }

    private async Task LoadConnectorIdentityAsync()
    {
        var generatedId = config.GeneratedConnectorId ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(generatedId))
        {
            ConnectorIdEntry.Text = generatedId;
        }

        DeviceIdEntry.Text = config.DeviceId ?? string.Empty;
        await Task.CompletedTask;
    }

    private async Task RefreshTcpProcessesAsync()
    {
        processRefreshSource?.Cancel();
        processRefreshSource = new CancellationTokenSource();
        RefreshProcessesButton.IsEnabled = false;
        StatusLabel.Text = "Loading running processes...";

        try
        {
            var loadedProcesses = await Task.Run(TcpConnectorProcessService.GetRunningTcpProcesses, processRefreshSource.Token);
            processes.Clear();

            foreach (var process in loadedProcesses.OrderBy(static item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                processes.Add(process);
            }

            ProcessPicker.ItemsSource = processes;
            StatusLabel.Text = processes.Count == 0
                ? "No running TCP processes found."
                : "Running TCP processes loaded.";
            SetPickerCorner(ProcessPicker, 24);
        }
        catch (OperationCanceledException)
        {
            // A newer refresh replaced this request.
        }
        finally
        {
            RefreshProcessesButton.IsEnabled = true;
        }
    }

    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private async void OnRefreshProcessesClicked(object? sender, EventArgs e)
    {
        await RefreshTcpProcessesAsync();
    }

    private async void OnSaveConfigClicked(object? sender, EventArgs e)
    {
        try
        {
            await SaveConfigAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Settings could not be saved: {ex.Message}";
        }
    }

    private void OnProcessSelected(object? sender, EventArgs e)
    {
        if (ProcessPicker.SelectedItem is not TcpConnectorProcessInfo process)
        {
            return;
        }

        config = config with
        {
            Host = process.IsSelectable ? process.Host : "127.0.0.1",
            Port = process.IsSelectable ? process.Port : 31000
        };

        HostEntry.Text = config.Host;
        PortEntry.Text = config.Port.ToString();
        StatusLabel.Text = process.IsSelectable
            ? $"Using {process.DisplayName}."
            : $"{process.DisplayName} is a local process; using a default external endpoint.";
    }
}
