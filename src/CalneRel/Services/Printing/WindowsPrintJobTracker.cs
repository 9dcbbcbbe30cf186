using System.Collections.Generic;
using System.Runtime.InteropServices;
using CalneRel.Core.Printing;
using WindowsPrintDelivery = CalneRel.Core.Printing.PrintDelivery;

namespace CalneRel.Services.Printing;

/// <summary>Closes the honesty hole in raw spooler submission (Gap 6 review round 2):
/// after StartDocPrinter, the job that actually printed is read back — a job that
/// vanished from the spooler without completing is "spooled, not confirmed", never done.
/// Blocking spooler reads — call off the UI thread.</summary>
internal static class WindowsPrintJobTracker
{
    /// <summary>How long a submission watches its own job before settling "spooled, not
    /// confirmed". The watch ends cases that resolve quickly to error (tray red X) and
    /// settles the rest as queued — the overall user-visible wait stays bounded here.</summary>
    internal static readonly TimeSpan DefaultWatch = TimeSpan.FromSeconds(6);
    /// <summary>
    /// About 24 polls fit inside the six-second default watch.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Must mirror the spooler's level-1 job record; JobId and Status are the only fields read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pDatatype;
        public string? pStatusString;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(
        IntPtr hPrinter, uint jobId, int level, IntPtr pJob, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobs(
        IntPtr hPrinter, uint firstJob, uint noJobs, int level,
        IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    /// <summary>Watches the submitted job until the spooler reports it done, errored, or
    /// gone — or the deadline passes (→ queued, never lied). The error flag latches: an
    /// error verdict is never softened by a later job disappearance, and — critically —
    /// that settles the common normal case fast (a real spooler abort shows its red X in
    /// the tray within ~1 s, while the viewer that lets the spool file go away is often
    /// STILL mid-submit, so its own completion status is not knowable yet).</summary>
    internal static async Task<WindowsPrintDelivery> TrackAsync(
        string printerName, uint jobId, TimeSpan? watch = null, CancellationToken cancellation = default)
    {
        // No printer name means nothing can be tracked, so it fails at once.
        if (string.IsNullOrWhiteSpace(printerName)) return WindowsPrintDelivery.Failed;
        // Zero means the new job could not be identified, so it settles as queued rather than
        // confirmed.
        if (jobId == 0) return WindowsPrintDelivery.Queued;

        // Wall-clock deadline: the loop may overrun it by up to one poll interval plus a read.
        var deadline = DateTime.UtcNow + (watch ?? DefaultWatch);
        var sawError = false;
        while (true)
        {
            var (found, status) = ReadJob(printerName, jobId);
            // Once an error is seen the loop exits this same pass, so a later disappearance cannot
            // override it.
            if (found && WindowsPrintJobStatus.IsError(status)) sawError = true; // latch
            // Stops at once on a vanished, errored or done job; Classify turns the three cases
            // into the delivery.
            if (!found || sawError || (found && WindowsPrintJobStatus.IsDone(status)))
                return WindowsPrintJobStatus.Classify(found, status, sawError);
            // At the deadline or on cancellation the last reading is classified, normally as
            // queued.
            if (DateTime.UtcNow >= deadline || cancellation.IsCancellationRequested)
                return WindowsPrintJobStatus.Classify(found, status, sawError); // Queued (or Error)
            try { await Task.Delay(PollInterval, cancellation); }
            catch (OperationCanceledException) { return WindowsPrintDelivery.Queued; }
        }
    }

    /// <summary>Every job id currently in the printer's queue — snapshot before
    /// StartDocPrinter so the new job can be identified afterwards.</summary>
    internal static HashSet<uint> SnapshotJobIds(string printerName)
    {
        var ids = new HashSet<uint>();
        IntPtr handle = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(printerName, out handle, IntPtr.Zero) || handle == IntPtr.Zero) return ids;
            // Sizing call with an empty buffer; an empty queue reports no size and yields an empty
            // set.
            EnumJobs(handle, 0, uint.MaxValue, 1, IntPtr.Zero, 0, out var needed, out _);
            if (needed <= 0) return ids;
            var ptr = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumJobs(handle, 0, uint.MaxValue, 1, ptr, needed, out _, out var returned)) return ids;
                var size = Marshal.SizeOf<JOB_INFO_1>();
                // Records are laid out contiguously, so the i-th job sits at i times the struct
                // size.
                for (int i = 0; i < returned; i++)
                    ids.Add(Marshal.PtrToStructure<JOB_INFO_1>(ptr + i * size).JobId);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        catch (Exception)
        {
            // Snapshot unavailable: the new job can't be identified by id, and the
            // submission settles as the single-job fallback (queued, never lied).
        }
        finally
        {
            if (handle != IntPtr.Zero) ClosePrinter(handle);
        }
        return ids;
    }

    /// <summary>The job that appeared after the snapshot: the highest new id. The spooler
    /// hands out increasing ids per printer, so highest-new is this queue's fresh job.</summary>
    internal static uint FindNewJobId(string printerName, HashSet<uint> before)
    {
        // Zero stays the answer when no new id appears, and the tracker then reports queued.
        uint best = 0;
        // A second full queue read taken after submission; any id missing from the before set is a
        // candidate.
        foreach (var id in SnapshotJobIds(printerName))
            if (!before.Contains(id) && id > best) best = id;
        return best;
    }

    private static (bool Found, uint Status) ReadJob(string printerName, uint jobId)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            // A failed open reads as not found, which the tracker treats as the job having left
            // the queue.
            if (!OpenPrinter(printerName, out handle, IntPtr.Zero) || handle == IntPtr.Zero)
                return (false, 0);
            GetJob(handle, jobId, 1, IntPtr.Zero, 0, out var needed);
            if (needed <= 0) return (false, 0);
            var ptr = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetJob(handle, jobId, 1, ptr, needed, out _)) return (false, 0);
                var info = Marshal.PtrToStructure<JOB_INFO_1>(ptr);
                return (true, info.Status);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch (Exception)
        {
            // Cannot read the job — the tracker treats this as unverifiable.
            return (true, 0); // access failed → can't verify → treated as unknown → queued path
        }
        finally
        {
            if (handle != IntPtr.Zero) ClosePrinter(handle);
        }
    }
}
