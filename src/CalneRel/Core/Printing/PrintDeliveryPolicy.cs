namespace CalneRel.Core.Printing;

/// <summary>
/// Which printer outcomes count as "the customer has a copy of the coupon" and
/// which leave the operator one action away from one.
///
/// The predicate sits apart from the coupon generator so the policy is decided
/// once, rather than restated at every call site.
/// </summary>
public static class PrintDeliveryPolicy
{
    /// <summary>True when the delivery produced a physical copy the customer walks away with.</summary>
    public static bool IsSuccess(PrintDelivery delivery) => delivery switch
    {
        PrintDelivery.CompletedAsFarAsWindowsCanConfirm => true,
        PrintDelivery.SentToDevice                      => true,
        _                                               => false,
    };

    /// <summary>True when the electronic copy must be shown because no thermal copy exists.</summary>
    public static bool RequiresElectronicCopy(PrintDelivery delivery) => !IsSuccess(delivery);

    /// <summary>Resource key for the operator-facing state label.</summary>
    public static string MessageKey(PrintDelivery delivery) => delivery switch
    {
        PrintDelivery.Queued                           => "PrintDeliveryQueued",
        PrintDelivery.SpoolerError                     => "PrintDeliverySpoolerError",
        PrintDelivery.Failed                           => "PrintDeliveryFailed",
        PrintDelivery.CompletedAsFarAsWindowsCanConfirm => "PrintDeliveryCompleted",
        PrintDelivery.SentToDevice                     => "PrintDeliverySentToDevice",
        PrintDelivery.TimedOut                         => "PrintDeliveryTimedOut",
        _                                              => "PrintDeliveryNotAttempted",
    };
}
