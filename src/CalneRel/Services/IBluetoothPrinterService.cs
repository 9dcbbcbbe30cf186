using System.Collections.Generic;
using CalneRel.Core.Printing;

namespace CalneRel.Services;
/// <summary>
/// An empty address value means printing is disabled; printer_preference only records an explicit
/// Windows driver choice.
/// </summary>
public interface IBluetoothPrinterService
{
    // Legacy public setting key/value semantics are intentionally unchanged:
    // the address-only value remains an enabled DirectSend target; empty remains
    // disabled; printer_preference is only an explicit Windows driver selection.
    public const string SettingKey = "bluetooth.printer_address";

    bool IsAvailable { get; }
    bool IsEnabled { get; }

    Task<IReadOnlyList<PairedDevice>> ListPairedAsync();

    /// <summary>
    /// The bands are already rendered bytes sent to a single device address, and cancellation is
    /// optional.
    /// </summary>
    Task<PrintAttempt> SendAsync(
        string deviceAddress,
        IReadOnlyList<byte[]> bands,
        CancellationToken ct = default);
}
