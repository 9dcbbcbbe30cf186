namespace CalneRel.Core.Email;

/// <summary>The mail provider a host belongs to (SmtpProviderPreset.Detect).</summary>
public enum SmtpProvider
{
    Other,
    Gmail,
    Outlook,
}
