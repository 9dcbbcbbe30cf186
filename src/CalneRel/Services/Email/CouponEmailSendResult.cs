namespace CalneRel.Services.Email;

/// <summary>Result of <see cref="ICouponEmailTransport.SendAsync"/>.</summary>
public sealed record CouponEmailSendResult(bool Delivered, string? Error);
