namespace CalneRel.Core.Email;

/// <summary>
/// What a known mail provider expects: its SMTP host and port, whether a plain account password
/// is refused (an app password is needed), and whether cleartext is refused.
/// </summary>
public sealed record SmtpProviderPreset(
    string Host,
    int Port,
    bool RequiresAppPassword,
    bool RequiresEncryption)
{
    public static SmtpProviderPreset For(SmtpProvider provider) => provider switch
    {
        SmtpProvider.Gmail => new("smtp.gmail.com", 587, RequiresAppPassword: true, RequiresEncryption: true),
        SmtpProvider.Outlook => new("smtp.office365.com", 587, RequiresAppPassword: true, RequiresEncryption: true),
        _ => new("", 587, RequiresAppPassword: false, RequiresEncryption: false),
    };

    /// <summary>The provider a typed host belongs to; anything unknown or blank is Other.</summary>
    public static SmtpProvider Detect(string? host)
    {
        var h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (h is "smtp.gmail.com" or "smtp.googlemail.com") return SmtpProvider.Gmail;
        if (h is "smtp.office365.com" or "smtp-mail.outlook.com" or "smtp.live.com") return SmtpProvider.Outlook;
        return SmtpProvider.Other;
    }
}
