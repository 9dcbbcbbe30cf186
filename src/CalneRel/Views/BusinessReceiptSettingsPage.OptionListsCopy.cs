using CalneRel.Core.Email;
using Microsoft.Maui.Controls;

namespace CalneRel.Views;

public partial class BusinessReceiptSettingsPage : SettingsSection
{
    // Wide-coverage monospace list shown in the font dropdown.
    private static readonly string[] _fontOptions =
    {
        "Consolas",
        "Cascadia Mono",
        "Lucida Console",
        "Courier New"
    };

    // Email settings provider list.
    private static readonly SmtpProvider[] _mailProviders =
    {
        SmtpProvider.Gmail,
        SmtpProvider.Outlook,
        SmtpProvider.Other
    };
}
