namespace CalneRel.Core.Email;

/// <summary>Rules for what a coupon e-mail failure may keep and show.</summary>
public static class CouponEmailPolicy
{
    public const int MaxStoredErrorChars = 200;

    /// <summary>
    /// A send error as it may be stored or shown: the sender mailbox (it may be the account
    /// name) is masked, line breaks are folded and the text is cut to a bounded length.
    /// </summary>
    public static string ScrubErrorForStorage(string? error, string? fromAddress)
    {
        var text = (error ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(fromAddress))
            text = text.Replace(fromAddress.Trim(), "[sender]", StringComparison.OrdinalIgnoreCase);
        text = string.Join(" ", text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= MaxStoredErrorChars ? text : text[..MaxStoredErrorChars];
    }
}
