namespace CalneRel.Core.Email;

/// <summary>How coupons are e-mailed: not at all, through SMTP, or through the device's mail app.</summary>
public enum CouponEmailMethod
{
    Disabled,
    Smtp,
    DeviceMailApp,
}
