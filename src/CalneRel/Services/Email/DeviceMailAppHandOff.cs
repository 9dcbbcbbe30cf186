namespace CalneRel.Services.Email;

/// <summary>
/// Hands a coupon e-mail to the device's own mail app (the operator sends it from there): the
/// coupon PDF is written to the cache directory and attached to the composed message.
/// </summary>
public sealed class DeviceMailAppHandOff
{
    /// <summary>True when the mail app took the message; false when none could be opened.</summary>
    public async Task<bool> HandOverAsync(string? recipient, string subject, string body,
        byte[] pdfBytes, string pdfFileName)
    {
        try
        {
            var message = new EmailMessage
            {
                Subject = subject,
                Body = body,
                BodyFormat = EmailBodyFormat.PlainText,
            };
            if (!string.IsNullOrWhiteSpace(recipient))
                message.To = new List<string> { recipient.Trim() };

            if (pdfBytes is { Length: > 0 })
            {
                var path = Path.Combine(FileSystem.CacheDirectory, pdfFileName);
                await File.WriteAllBytesAsync(path, pdfBytes);
                message.Attachments = new List<EmailAttachment> { new(path, "application/pdf") };
            }

            await Microsoft.Maui.ApplicationModel.Communication.Email.Default.ComposeAsync(message);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
