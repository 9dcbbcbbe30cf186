namespace CalneRel.Core.Printing;

/// <summary>How a coupon reaches its output.</summary>
public enum PrintTransport
{
    WindowsSpooler,
    AndroidBluetoothEscPos,
    AndroidUsbEscPos,
    Pdf,
}
