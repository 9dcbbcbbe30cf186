namespace CalneRel.Services.Email;

/// <summary>
/// One coupon e-mail for <see cref="ICouponEmailTransport"/>: recipient, subject, plain and HTML
/// bodies, the coupon PDF and an optional inline logo.
/// </summary>
public sealed record CouponEmailMessage(
    string Recipient,
    string Subject,
    string TextBody,
    string HtmlBody,
    byte[] PdfBytes,
    string PdfFileName,
    byte[]? LogoPng);
