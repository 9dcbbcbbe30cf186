using System.Runtime.InteropServices;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>What the client's printer actually offered (Gap 4): its PDF conversions and
/// its printable width, read fresh at print time — never cached between sessions.</summary>
public sealed record PrinterPreflightReport(
    string PrinterName,
    string DriverName,
    string PortName,
    int RasterCaps,
    bool CapsRead,
    int PrintableWidthMm,
    PrinterCapabilityDecision Decision);

/// <summary>Reads the print queue the job is actually going to: its driver (by queue
/// name) drives the IPP eligibility of the upload; its hardware margins give the real
/// printable width. Pure two-call spooler contract — no display APIs.</summary>
public static class WindowsPrinterPreflight
{
    /// <summary>
    /// GetDeviceCaps index for the physical page width in millimetres.
    /// </summary>
    private const int HORZSIZE = 4;
    /// <summary>
    /// GetDeviceCaps index for the raster capability bits that are passed on to the policy.
    /// </summary>
    private const int RASTERCAPS = 38;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(
        IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr initData);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    /// <summary>
    /// Layout must match the spooler's level-2 record field for field; reordering breaks the
    /// marshalled pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string pServerName, pPrinterName, pShareName, pPortName, pDriverName,
            pComment, pLocation;
        public IntPtr pDevMode;
        public string pSepFile, pPrintProcessor, pDatatype, pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime,
            Status, cJobs, AveragePPM;
    }

    /// <summary>Blocking read — call off the UI thread. Never throws; on any failure
    /// the decision degrades to stream-only (safe).</summary>
    public static Task<PrinterPreflightReport> InspectAsync(string printerName, int requiredWidthMm)
    {
        // Task.Run keeps the blocking spooler and GDI calls off the caller's thread.
        return Task.Run(() =>
        {
            string? driver = null;
            string? port = null;
            int rasterCaps = 0;
            int printableWidth = 0;
            bool capsRead = false;

            try
            {
                // GetDeviceCaps costs a GDI handle even in failure — strict try/finally.
                // Driver and port names come from GetPrinter below (the queue behind
                // the printer, resolved by its spooler name).
                var (drv, prt) = ReadPrinterInfo(printerName);
                driver = drv; port = prt;

                // A null driver with the queue name as device makes GDI resolve the driver itself;
                // a zero handle leaves capsRead false.
                var hdc = CreateDC(null, printerName, null, IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    try
                    {
                        rasterCaps = GetDeviceCaps(hdc, RASTERCAPS);
                        printableWidth = GetDeviceCaps(hdc, HORZSIZE);
                        // Set only after both reads, so a zero width with capsRead true means the
                        // driver reported zero.
                        capsRead = true;
                    }
                    finally
                    {
                        // Releases the DC even if a caps read throws, so repeated checks do not
                        // leak GDI handles.
                        DeleteDC(hdc);
                    }
                }
            }
            catch (Exception)
            {
                // Whatever could not be read stays empty; the decision below degrades.
            }

            // Always reached, even after an exception; null driver and false capsRead tell the
            // policy what was unknown.
            var decision = PrinterCapabilityPolicy.Decide(driver, rasterCaps, capsRead, printableWidth, requiredWidthMm);
            return new PrinterPreflightReport(printerName, driver, port, rasterCaps, capsRead, printableWidth, decision);
        });
    }

    private static (string? Driver, string? Port) ReadPrinterInfo(string printerName)
    {
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero) || handle == IntPtr.Zero)
            return (null, null);
        try
        {
            // First call only sizes the buffer; its false return is expected and ignored.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out var needed);
            // No size reported means the queue can't be described; both names come back null.
            if (needed <= 0) return (null, null);
            var ptr = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(handle, 2, ptr, needed, out _)) return (null, null);
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(ptr);
                // The strings are copied out before the buffer is freed in the finally below.
                return (info.pDriverName, info.pPortName);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }
}
