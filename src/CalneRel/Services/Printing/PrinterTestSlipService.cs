using CalneRel.Core.Printing;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Printing;

/// <summary>
/// Sends a short raw ESC/POS liveness slip to the saved Bluetooth thermal printer.
///
/// <para>This slip is not a commercial receipt – it is the shop printer's "is the
/// head reachable" test. The plain ESC/POS bytes go through
/// <c>IBluetoothPrinterService</c>; an unavailable service, a missing printer address
/// or a failed send surfaces as one clean <c>false</c> here.</para>
/// </summary>
public sealed class PrinterTestSlipService : IPrinterTestSlipService
{
    private const string SettingBtPrinterMac = "bluetooth.printer_address";

    private readonly IBluetoothPrinterService _bluetoothPrinter;
    private readonly IDatabaseService _database;

    public PrinterTestSlipService(IBluetoothPrinterService bluetoothPrinter, IDatabaseService database)
    {
        _bluetoothPrinter = bluetoothPrinter;
        _database = database;
    }

    public async Task<bool> PrintAsync()
    {
        try
        {
            if (!_bluetoothPrinter.IsAvailable)
            {
                return false;
            }

            // An unset or blank address means no printer has been paired, which is reported as
            // false rather than as an error.
            var mac = await _database.GetSettingAsync(SettingBtPrinterMac, null);
            if (string.IsNullOrWhiteSpace(mac))
            {
                return false;
            }

            // Split the slip into 1 KB writes so a flaky link interrupts a small
            // write instead of one whole-slip write.
            var result = await _bluetoothPrinter.SendAsync(mac, EscPosRaster.Chunk(BuildLivenessSlip(), 1024));
            // Printed reflects what the Bluetooth service reports; the slip path never surfaces a
            // reason, only true or false.
            return result.Printed;
        }
        catch (Exception)
        {
            // All failures, including database and transport errors, are collapsed into false as
            // the class summary promises.
            return false;
        }
    }

    /// <summary>
    /// Plain ESC/POS: reset -> center -> lines -> feed -> cut.
    /// </summary>
    private static byte[] BuildLivenessSlip()
    {
        using var buffer = new MemoryStream();
        buffer.Write([0x1B, 0x40]); // ESC @ - initialise
        buffer.Write([0x1B, 0x61, 0x01]); // ESC a 1 - centre
        foreach (var line in new[] { "MIMENIA", "TEST I PRINTERIT", "JO FISKAL", "OK" })
        {
            // ASCII encoding turns non-ASCII characters into '?', so slip text must stay in plain
            // ASCII.
            var bytes = System.Text.Encoding.ASCII.GetBytes(line + "\n");
            buffer.Write(bytes, 0, bytes.Length);
        }
        buffer.Write([0x1B, 0x64, 0x03]); // ESC d 3 - feed
        // The cut comes after the feed so the last printed line clears the blade.
        buffer.Write([0x1D, 0x56, 0x42, 0x00]); // GS V B 0 - feed + full cut
        return buffer.ToArray();
    }
}
