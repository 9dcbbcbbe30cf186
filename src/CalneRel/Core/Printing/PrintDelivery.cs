namespace CalneRel.Core.Printing;

/// <summary>How far a print job got; see <see cref="PrintDeliveryPolicy"/>.</summary>
public enum PrintDelivery
{
    NotAttempted,
    SentToDevice,
    CompletedAsFarAsWindowsCanConfirm,
    Queued,
    SpoolerError,
    Failed,
    TimedOut,
}
