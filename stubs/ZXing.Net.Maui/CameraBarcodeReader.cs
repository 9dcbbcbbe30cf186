// Stand-in for the ZXing.Net.Maui package (not served by any registry here).
// A camera is a device: this view is a plain stand-in that shows nothing and never detects a barcode.
// It holds only the members CalneRel calls.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormats
    {
        None = 0,
        QrCode = 1,
        DataMatrix = 2,
        Code128 = 4,
        Ean13 = 8,
        All = QrCode | DataMatrix | Code128 | Ean13,
    }

    public sealed class BarcodeReaderOptions
    {
        public BarcodeFormats Formats { get; init; }
        public bool AutoRotate { get; init; }
        public bool Multiple { get; init; }
    }

    public sealed record BarcodeResult(string Value, BarcodeFormats Format);

    public sealed class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;
        public BarcodeResult[] Results { get; }
    }

    public sealed class CameraBarcodeReaderViewHandler : ViewHandler<Controls.CameraBarcodeReaderView, object>
    {
        public CameraBarcodeReaderViewHandler() : base(ViewMapper) { }
        protected override object CreatePlatformView() => new();
    }
}

namespace ZXing.Net.Maui.Controls
{
    public sealed class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions? Options { get; set; }
        public bool IsDetecting { get; set; }
        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;
    }
}
