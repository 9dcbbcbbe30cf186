namespace CalneRel.Services.Printing;

/// <summary>
/// One stateless text slip that proves a printing subsystem is alive, independent of any
/// receipt: a freshly built USB thermal document on desktop (so the same failure mode as a
/// coupon), or a PDF print job on mobile (where no thermal class exists). Destroys nothing.
/// </summary>
public interface IPrinterTestSlipService
{
    /// <summary>
    /// True when the slip job was accepted; no receipt or fiscal state is read or changed.
    /// </summary>
    Task<bool> PrintAsync();
}
