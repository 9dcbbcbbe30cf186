namespace CalneRel.Core.Printing;

/// <summary>
/// Pure decoding of the Windows print-queue status into "is this printer able to print right now".
/// Kept out of the Windows-only printer service so the bit contract is unit-tested on every platform
/// (the winspool bits live in the WINSPOOL status/attribute fields, identical on Win32 and WinRT).
/// </summary>
public static class WindowsPrinterStatus
{
    // PRINTER_STATUS_* (winspool.h), carried in the Win32 PRINTER_INFO_2.Status and the WinRT
    // PrintQueue.QueueStatus bit set.
    public const uint PAUSED = 0x00000001;
    /// <summary>
    /// These values are bit flags and must keep the winspool values, because the status arrives as
    /// an OR of them.
    /// </summary>
    public const uint ERROR = 0x00000002;
    public const uint PENDING_DELETION = 0x00000004;
    public const uint PAPER_JAM = 0x00000008;
    public const uint PAPER_OUT = 0x00000010;
    public const uint PAPER_PROBLEM = 0x00000040;
    public const uint OFFLINE = 0x00000080;
    public const uint OUTPUT_BIN_FULL = 0x00000800;
    public const uint NOT_AVAILABLE = 0x00001000;
    public const uint NO_TONER = 0x00040000;
    public const uint USER_INTERVENTION = 0x00100000;
    public const uint OUT_OF_MEMORY = 0x00200000;
    public const uint DOOR_OPEN = 0x00400000;
    /// <summary>
    /// Any status bit outside BlockingStatusMask, such as busy or printing, leaves the printer
    /// offerable.
    /// </summary>
    public const uint SERVER_UNKNOWN = 0x00800000;

    // PRINTER_ATTRIBUTE_WORK_OFFLINE, the per-user "use printer offline" flag (WinRT
    // PrinterAttributes.IsWorkOffline; on Win32 it lives in PRINTER_INFO_2.Attributes).
    public const uint ATTRIBUTE_WORK_OFFLINE = 0x00000400;

    /// <summary>
    /// Every status bit that means the printer will not move paper: hard/soft errors, jam, out of
    /// paper, door, toner fault, user intervention, offline, user-paused, or a pending deletion.
    /// The per-user "work offline" attribute is checked separately in <see cref="IsBlocked"/>.
    /// </summary>
    public const uint BlockingStatusMask =
          PAUSED | ERROR | PENDING_DELETION | PAPER_JAM | PAPER_OUT | PAPER_PROBLEM
        | OFFLINE | OUTPUT_BIN_FULL | NOT_AVAILABLE | NO_TONER | USER_INTERVENTION
        | OUT_OF_MEMORY | DOOR_OPEN | SERVER_UNKNOWN;

    /// <summary>
    /// True when the printer is in a state that will not move paper, so discovery must NOT offer it
    /// (installing it would just hand the operator a dead ticket on every print).
    /// </summary>
    public static bool IsBlocked(uint status, uint attributes) =>
        (status & BlockingStatusMask) != 0 || (attributes & ATTRIBUTE_WORK_OFFLINE) != 0;

    /// <summary>True when the printer can be offered: not paused, errored, jammed, out of paper, door
    /// open, offline, or in a per-user offline state.</summary>
    public static bool IsReadyToPrint(uint status, uint attributes) => !IsBlocked(status, attributes);
}
