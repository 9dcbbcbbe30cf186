using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

/// <summary>
/// Result of a license QR scan. <see cref="QrText"/> is the raw barcode payload,
/// or <c>null</c> when the user cancelled or camera access was denied.
/// </summary>
public sealed record LicenseScanResult(string? QrText, bool PermissionDenied);

/// <summary>
/// Modal full-screen scanner for license QR codes.
/// Camera permission is requested first, and the reader view is constructed
/// only after permission is confirmed.
/// </summary>
public partial class LicenseScanPage : ContentPage
{
    private readonly TaskCompletionSource<LicenseScanResult> _tcs = new();
    private CameraBarcodeReaderView? _reader;
    private bool _completed;
    private bool _cameraStarted;

    public LicenseScanPage()
    {
        InitializeComponent();
    }

    /// <summary>Awaited by the caller to obtain the scan outcome.</summary>
    public Task<LicenseScanResult> Result => _tcs.Task;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing fires again whenever the page reappears, for example after the permission
        // dialog closes, so a second request or a second reader is never started.
        if (_cameraStarted || _completed) return;

        PermissionStatus status;
        try
        {
            status = await Permissions.RequestAsync<Permissions.Camera>();
        }
        catch
        {
            status = PermissionStatus.Denied;
        }

        if (status != PermissionStatus.Granted)
        {
            await CompleteAsync(new LicenseScanResult(null, PermissionDenied: true));
            return;
        }

        StartCamera();
    }

    private void StartCamera()
    {
        if (_cameraStarted) return;
        _cameraStarted = true;

        _reader = new CameraBarcodeReaderView
        {
            Options = new BarcodeReaderOptions
            {
                Formats = BarcodeFormats.All,
                AutoRotate = true,
                Multiple = false
            },
            IsDetecting = true
        };

        _reader.BarcodesDetected += OnBarcodesDetected;

        // Insert behind the controls so the cancel button + instruction
        // label still render on top of the camera preview.
        Grid.SetRow(_reader, 0);
        RootGrid.Children.Insert(0, _reader);
    }

    private async void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        if (_completed) return;
        // Only the first detected barcode is used; an empty or whitespace payload is ignored and
        // scanning continues.
        var first = e?.Results is { Length: > 0 } results ? results[0].Value : null;
        if (string.IsNullOrWhiteSpace(first)) return;
        // Detection is stopped before the await so later frames don't queue more completions while
        // the page is closing.
        if (_reader is not null) _reader.IsDetecting = false;

        // Detection events can arrive off the UI thread, and popping the modal page must happen on
        // the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await CompleteAsync(new LicenseScanResult(first, PermissionDenied: false));
        });
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CompleteAsync(new LicenseScanResult(null, PermissionDenied: false));
    }

    protected override bool OnBackButtonPressed()
    {
        // Mirror the cancel button: dismiss with null result if the user
        // hardware-backs out before scanning anything.
        if (!_completed)
        {
            _completed = true;
            if (_reader is not null) _reader.IsDetecting = false;
            // The modal is not popped here because returning to the base handler performs the back
            // navigation itself.
            _tcs.TrySetResult(new LicenseScanResult(null, false));
        }
        return base.OnBackButtonPressed();
    }

    private async Task CompleteAsync(LicenseScanResult result)
    {
        if (_completed) return;
        // The flag is set before any await so that cancel, back and detection racing each other
        // produce only one result and one pop.
        _completed = true;
        if (_reader is not null) _reader.IsDetecting = false;

        _tcs.TrySetResult(result);
        try
        {
            await Navigation.PopModalAsync();
        }
        catch
        {
            // The TCS already has a result so the awaiting caller is unblocked.
        }
    }
}
