/*
 * Sends one coupon email. The password is passed apart from the settings object, and a
 * cancellation token must be supplied.
 */
using CalneRel.Core.Email;

namespace CalneRel.Services.Email;

public interface ICouponEmailTransport
{
    Task<CouponEmailSendResult> SendAsync(
        CouponEmailSettings settings,
        string password,
        CouponEmailMessage message,
        CancellationToken cancellationToken);
}
