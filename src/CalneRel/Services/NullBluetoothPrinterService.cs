using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalneRel.Core.Printing;

namespace CalneRel.Services;

/// <summary>
/// No-op service for platforms without Bluetooth printing — empty paired-device list,
/// and sending reports a not-attempted result instead of throwing.
/// </summary>
public class NullBluetoothPrinterService : IBluetoothPrinterService
{
    /// <summary>
    /// Both flags are always false, so callers can hide printer options before listing devices.
    /// </summary>
    public bool IsAvailable => false;
    public bool IsEnabled => false;

    public Task<IReadOnlyList<PairedDevice>> ListPairedAsync()
        => Task.FromResult<IReadOnlyList<PairedDevice>>(Array.Empty<PairedDevice>());

    /// <summary>
    /// Never throws and never touches the bands; the cause value lets the caller tell this apart
    /// from a failed send.
    /// </summary>
    public Task<PrintAttempt> SendAsync(
        string deviceAddress, IReadOnlyList<byte[]> bands, CancellationToken ct = default)
        => Task.FromResult(PrintAttempt.NotAttempted(
            "Bluetooth printing is not available on this platform.",
            PrintBlockCause.DocumentUnavailable));
}
