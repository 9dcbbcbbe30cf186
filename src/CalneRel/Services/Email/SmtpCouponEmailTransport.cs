/*
 * Sends one coupon e-mail through an SMTP server with MailKit. SendAsync first checks that the
 * settings pass their own validation and name the SMTP method. It then connects, logs in unless
 * the relay is anonymous, sends the MIME message made by Build and disconnects. Every failure
 * except cancellation comes back as an unsuccessful result carrying the exception text. Build puts
 * together the plain-text body, an optional HTML body with an inline logo, and an optional PDF
 * attachment.
 */
using CalneRel.Core.Email;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CalneRel.Services.Email;

/// <summary>
/// Sends a coupon e-mail through the operator's SMTP server (MailKit). The connection is
/// STARTTLS; cleartext only when the settings chose no security and explicitly allow it; no
/// login for an anonymous relay.
/// </summary>
public sealed class SmtpCouponEmailTransport : ICouponEmailTransport
{
    public async Task<CouponEmailSendResult> SendAsync(
        CouponEmailSettings settings,
        string password,
        CouponEmailMessage message,
        CancellationToken cancellationToken)
    {
        // Settings that validate but name another method are refused as well; the message then
        // shows None as the refusal.
        var refusal = settings.Validate();
        if (refusal != CouponEmailSettings.Refusal.None || settings.Method != CouponEmailMethod.Smtp)
            return new CouponEmailSendResult(false, $"The e-mail settings cannot send ({refusal}).");

        try
        {
            using var client = new SmtpClient();
            // Any security choice other than None becomes STARTTLS, so no implicit-TLS connection
            // is made here.
            var security = settings.Security == SmtpSecurity.None
                ? SecureSocketOptions.None
                : SecureSocketOptions.StartTls;
            await client.ConnectAsync(settings.Host, settings.Port, security, cancellationToken);
            // A null password is sent as an empty string.
            if (!settings.IsAnonymous)
                await client.AuthenticateAsync(settings.Username, password ?? "", cancellationToken);
            await client.SendAsync(Build(settings, message), cancellationToken);
            // Passing true sends QUIT before the socket closes.
            await client.DisconnectAsync(true, cancellationToken);
            return new CouponEmailSendResult(true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller. Build also runs inside the
            // try, so a recipient that cannot be parsed ends up here.
            return new CouponEmailSendResult(false, ex.Message);
        }
    }

    private static MimeMessage Build(CouponEmailSettings settings, CouponEmailMessage message)
    {
        var mime = new MimeMessage();
        // With no display name, the sender is written as the bare address.
        mime.From.Add(new MailboxAddress(settings.FromDisplayName ?? "", settings.FromAddress));
        mime.To.Add(MailboxAddress.Parse(message.Recipient));
        mime.Subject = message.Subject;

        var body = new BodyBuilder { TextBody = message.TextBody };
        if (!string.IsNullOrEmpty(message.HtmlBody))
        {
            body.HtmlBody = message.HtmlBody;
            // The logo is embedded only alongside an HTML body. It is tagged with the shared
            // content id so that the HTML can refer to it.
            if (message.LogoPng is { Length: > 0 })
                body.LinkedResources.Add("logo.png", message.LogoPng, new ContentType("image", "png")).ContentId = CouponEmailService.LogoContentId;
        }
        // The PDF is attached whether or not there is an HTML body.
        if (message.PdfBytes is { Length: > 0 })
            body.Attachments.Add(message.PdfFileName, message.PdfBytes, new ContentType("application", "pdf"));
        mime.Body = body.ToMessageBody();
        return mime;
    }
}
