namespace CalneRel.Services.Printing;

/// <summary>
/// No substituted printer font at the physical printer DPI is available on the device.
/// </summary>
public sealed class ReceiptFontUnavailableException : Exception
{
    /// <summary>
    /// inner is optional so the exception can be raised both with and without an underlying cause.
    /// </summary>
    public ReceiptFontUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
