using System.Runtime.InteropServices;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>Is the selected print queue ready to take the job (Gap 6)? Blocking spooler
/// read — call off the UI thread.</summary>
internal static class WindowsPrinterProbe
{
    /// <summary>
    /// Separate P/Invoke copies keep this probe independent of the preflight class.
    /// </summary>
    private static class WinSpool
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinter(
            IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            public string pServerName, pPrinterName, pShareName, pPortName, pDriverName,
                pComment, pLocation;
            public IntPtr pDevMode;
            public string pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime,
                Status, cJobs, AveragePPM;
        }
    }

    internal static Task<bool> IsPrinterOnlineAsync(string printerName)
    {
        return Task.Run(() =>
        {
            // A blank name is treated as not online, without touching the spooler.
            if (string.IsNullOrWhiteSpace(printerName)) return false;

            IntPtr handle = IntPtr.Zero;
            try
            {
                if (!WinSpool.OpenPrinter(printerName, out handle, IntPtr.Zero) || handle == IntPtr.Zero)
                    return false;

                // Sizing call: a zero size means nothing to read, so the printer is reported
                // offline.
                WinSpool.GetPrinter(handle, 2, IntPtr.Zero, 0, out var needed);
                if (needed <= 0) return false;

                var ptr = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!WinSpool.GetPrinter(handle, 2, ptr, needed, out _)) return false;
                    var info = Marshal.PtrToStructure<WinSpool.PRINTER_INFO_2>(ptr);
                    // Readiness is judged from the queue's Status and Attributes flags together.
                    return WindowsPrinterStatus.IsReadyToPrint(info.Status, info.Attributes);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            // Can't read → report ready: the real send can surface the problem instead.
            catch (Exception)
            {
                // Exceptions mean ready, while a handled open or read failure above means offline.
                return true;
            }
            finally
            {
                if (handle != IntPtr.Zero) WinSpool.ClosePrinter(handle);
            }
        });
    }

    /// <summary>Never blocks the send path: the probe runs off-thread with a fixed
    /// ceiling. Returns <paramref name="fallback"/> if it's still pending at the
    /// deadline (spooler unresponsive — the real send reports the truth next).</summary>
    internal static async Task<T> WithTimeoutAsync<T>(Task<T> task, TimeSpan timeout, T fallback)
    {
        // The probe task is not cancelled on timeout; it keeps running and its result is dropped.
        var completed = await Task.WhenAny(task, Task.Delay(timeout));
        if (completed != task) return fallback;
        // Awaiting after WhenAny surfaces a faulted probe, which is mapped to the fallback too.
        try { return await task; }
        catch { return fallback; }
    }
}
