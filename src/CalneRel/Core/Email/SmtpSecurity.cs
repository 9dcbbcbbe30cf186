namespace CalneRel.Core.Email;

/// <summary>Transport security of the SMTP connection.</summary>
public enum SmtpSecurity
{
    None,
    StartTls,
    ImplicitTls,
}
