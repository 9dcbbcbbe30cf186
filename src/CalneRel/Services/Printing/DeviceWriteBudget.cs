namespace CalneRel.Services.Printing;

/// <summary>
/// Deadlines for writing a job to a receipt printer, scaled to the payload
/// size and bounded on both sides. The figures are assumed policy, not
/// measurements.
/// </summary>
public static class DeviceWriteBudget
{
    /// <summary>
    /// The assumed feed rate the deadline is scaled against.
    /// </summary>
    public const double BytesPerSecond = 1500.0;

    /// <summary>
    /// The size of one write handed to the port.
    /// </summary>
    public const int ReceiveBufferBytes = 4096;

    /// <summary>
    /// Time allowed to open the connection to the printer.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The floor under a coupon's budget, so a short receipt is not cut off
    /// while the spooler is still starting the job on a busy machine.
    /// </summary>
    public static readonly TimeSpan MinimumTransfer = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The hard ceiling.
    /// Any write that would need more than this is rejected before it begins.
    /// </summary>
    public static readonly TimeSpan MaximumTransfer = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Pause between raster bands.
    /// </summary>
    public static readonly TimeSpan BandPause = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Allowance for starting the job and the printer's own initialise.
    /// </summary>
    public static readonly TimeSpan InitialisePause = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Time for the printer to drain one full receive buffer at the assumed
    /// feed rate.
    /// </summary>
    public static readonly TimeSpan DrainPause = TimeSpan.FromSeconds(ReceiveBufferBytes / BytesPerSecond);

    /// <summary>
    /// How long a job may be handed to the port before it is deemed starved.
    ///
    /// <para>Proportional to <paramref name="byteCount"/> so a large coupon
    /// is not cut off mid-page, and floored and capped so neither a tiny
    /// receipt nor a runaway payload gets an unbounded wait.</para>
    /// </summary>
    public static TimeSpan ForPayload(int byteCount)
    {
        // Zero or negative sizes get the floor instead of a zero or negative deadline.
        if (byteCount <= 0)
            return MinimumTransfer;

        // Safety factor for spooler scheduling and the driver's own pacing.
        var estimate =
            TimeSpan.FromSeconds((byteCount / BytesPerSecond) * 2)
            + InitialisePause + DrainPause;

        if (estimate < MinimumTransfer)
            return MinimumTransfer;

        // The cap is reached from about 87,800 bytes: (b / 1500) × 2 + 2.98 > 120.
        return estimate > MaximumTransfer ? MaximumTransfer : estimate;
    }

    /// <summary>
    /// Whether a job this size can be fed within <c>MaximumTransfer</c> at
    /// the assumed feed rate.
    /// </summary>
    public static bool CanFinishInTime(int byteCount)
    {
        // Matches ForPayload's treatment of empty input.
        if (byteCount <= 0) return true;
        // This check uses the raw feed time only, without the doubling or pauses. The limit is 120
        // s × 1500 = 180,000 bytes.
        var estimateMs = (byteCount / BytesPerSecond) * 1000d;
        return estimateMs <= MaximumTransfer.TotalSeconds * 1000d;
    }
}
