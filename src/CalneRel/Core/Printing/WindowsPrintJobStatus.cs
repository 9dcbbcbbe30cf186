namespace CalneRel.Core.Printing;

/// <summary>
/// The spooler's job status bits and how they classify a print job: still queued, in error, or done.
///
/// <para>
/// Two masks, two meanings: <see cref="ErrorMask"/> collects the bits that mean the job will not
/// print without intervention; <see cref="DoneMask"/> collects the bits that mean the job has been
/// printed or completed. Only a job that exists, is not in error and is not done counts as queued.
/// </para>
/// </summary>
public static class WindowsPrintJobStatus
{
    // winspool.h JOB_STATUS_* values.
    public const uint PAUSED              = 0x00000001;
    public const uint ERROR               = 0x00000002;
    public const uint DELETING            = 0x00000004;
    public const uint SPOOLING            = 0x00000008;
    public const uint PRINTING            = 0x00000010;
    public const uint OFFLINE             = 0x00000020;
    public const uint PAPEROUT            = 0x00000040;
    public const uint PRINTED             = 0x00000080;
    public const uint DELETED             = 0x00000100;
    public const uint BLOCKED_DEVQ        = 0x00000200;
    public const uint USER_INTERVENTION   = 0x00000400;
    public const uint RESTART             = 0x00000800;
    public const uint COMPLETE            = 0x00001000;
    public const uint RETAINED            = 0x00002000;
    public const uint RENDERING_LOCALLY   = 0x00004000;

    /// <summary>
    /// Bits that mean the job cannot be delivered without somebody acting on it: paused, in error,
    /// offline, out of paper, blocked, or waiting for user intervention.
    /// </summary>
    public const uint ErrorMask =
        PAUSED | ERROR | OFFLINE | PAPEROUT | BLOCKED_DEVQ | USER_INTERVENTION;

    /// <summary>Bits that mean the job has been printed or completed.</summary>
    public const uint DoneMask = PRINTED | COMPLETE;

    /// <summary>
    /// Classify the last observation of our job.
    /// </summary>
    /// <param name="found">Our job was seen in the spooler.</param>
    /// <param name="status">The <c>Status</c> bitmask we recorded for it.</param>
    /// <param name="sawError">Submitting the job to the spooler failed.</param>
    public static PrintDelivery Classify(bool found, uint status, bool sawError)
    {
        // A failed submission outranks anything observed later, because the recorded bits may
        // describe a job that never belonged to this attempt.
        if (sawError) return PrintDelivery.SpoolerError;
        // A job that has left the queue cannot be inspected any further, so absence is read as the
        // most Windows can confirm, not as proof of paper.
        if (!found)   return PrintDelivery.CompletedAsFarAsWindowsCanConfirm;
        // Error is checked before done, so a job carrying both PRINTED and PAPEROUT, for example
        // 0x80 | 0x40, reports a spooler error rather than success.
        if ((status & ErrorMask) != 0) return PrintDelivery.SpoolerError;
        if ((status & DoneMask)  != 0) return PrintDelivery.CompletedAsFarAsWindowsCanConfirm;
        // Still present with no error or done bit, such as SPOOLING or PRINTING alone, so the
        // outcome is unknown.
        return PrintDelivery.Queued;
    }

    /// <summary>True when a job's accumulated status bits contain any ErrorMask flag.</summary>
    public static bool IsError(uint status) => (status & ErrorMask) != 0;

    /// <summary>True when a job's accumulated status bits contain any DoneMask flag.</summary>
    public static bool IsDone(uint status) => (status & DoneMask) != 0;
}
