using CalneRel.Core.Identity;

namespace CalneRel.Core.Email;

/// <summary>
/// The operator's choice for coupon e-mail, plus why a chosen mail cannot be sent.
/// </summary>
public sealed record CouponEmailSettings(
    CouponEmailMethod Method,
    string Host,
    int Port,
    SmtpSecurity Security,
    string Username,
    string FromAddress,
    string FromDisplayName,
    bool AllowUnencrypted)
{
    /// <summary>The stable secret key - append-only; a new secret never reuses it.</summary>
    public const string PasswordSecretKey = "coupon.email.smtp.password.v1";

    /// <summary>
    /// Port 587 with StartTls is the default even though Disabled makes Validate stop before either
    /// is checked.
    /// </summary>
    public static CouponEmailSettings Empty { get; } = new(
        Method: CouponEmailMethod.Disabled,
        Host: "",
        Port: 587,
        Security: SmtpSecurity.StartTls,
        Username: "",
        FromAddress: "",
        FromDisplayName: "",
        AllowUnencrypted: false);

    public CouponEmailMethod Method { get; init; } = Method;

    public string Host { get; init; } = Host;

    public int Port { get; init; } = Port;

    public SmtpSecurity Security { get; init; } = Security;

    /// <summary>Empty for an open relay; the password itself lives in the secret store.</summary>
    public string Username { get; init; } = Username;

    public string FromAddress { get; init; } = FromAddress;

    public string FromDisplayName { get; init; } = FromDisplayName;

    /// <summary>
    /// Explicitly allow cleartext SMTP (no TLS).
    /// </summary>
    public bool AllowUnencrypted { get; init; } = AllowUnencrypted;

    /// <summary>What the host looks like; drives the provider hint and the app-password warning.</summary>
    public SmtpProvider Provider => SmtpProviderPreset.Detect(Host);

    /// <summary>Whether the detected provider refuses a plain account password.</summary>
    public bool NeedsAppPassword => SmtpProviderPreset.For(Provider).RequiresAppPassword;

    /// <summary>
    /// No username at all - an internal relay that trusts the network path. Distinct
    /// from the stored password, which NEVER leaves the secret store.
    /// </summary>
    public bool IsAnonymous => string.IsNullOrWhiteSpace(Username);

    /// <summary>The reasons this configuration cannot send, in one place. None = usable.</summary>
    public Refusal Validate()
    {
        // The order of checks fixes which single Refusal is reported when several apply; only the
        // first failure is returned.
        if (Method == CouponEmailMethod.Disabled)
        {
            return Refusal.NotEnabled;
        }

        // DeviceMailApp skips every SMTP check, so host, port and sender may be blank for it.
        if (Method == CouponEmailMethod.DeviceMailApp)
        {
            // The OS mail client validates its own account - nothing to check here.
            return Refusal.None;
        }

        if (string.IsNullOrWhiteSpace(Host))
        {
            return Refusal.HostMissing;
        }

        // Valid TCP ports are 1 to 65535; 0 and negatives are refused along with anything above.
        if (Port is <= 0 or > 65535)
        {
            return Refusal.PortOutOfRange;
        }

        // The TELRADOR mailbox is who the recipient sees as the sender - never blank, never garbage.
        if (!EmailNormalization.LooksLikeEmail(FromAddress))
        {
            return Refusal.FromAddressUnusable;
        }

        // A host that itself requires TLS will not be talked to in cleartext, whatever the caller planned.
        if (Security == SmtpSecurity.None && SmtpProviderPreset.For(Provider).RequiresEncryption)
        {
            // The provider rule comes before AllowUnencrypted, so opting in to cleartext cannot
            // override a host that requires TLS.
            return Refusal.ProviderRequiresEncryption;
        }

        if (Security == SmtpSecurity.None && !AllowUnencrypted)
        {
            return Refusal.UnencryptedNotAccepted;
        }

        // The send path is STARTTLS. Enabling implicit TLS means shipping the setting
        // but having no code that does what it says - a host on 465 is then answered in
        // cleartext and rejected. Refuse it here instead of storing a configuration
        // that advertises a capability the app does not have.
        if (Security == SmtpSecurity.ImplicitTls)
        {
            return Refusal.ImplicitTlsNotSupported;
        }

        return Refusal.None;
    }

    /// <summary>
    /// Reruns every check on each read; nothing is cached.
    /// </summary>
    public bool IsUsable => Validate() == Refusal.None;

    public enum Refusal
    {
        None,
        NotEnabled,
        HostMissing,
        PortOutOfRange,
        FromAddressUnusable,
        /// <summary>No encryption chosen and the operator did not accept cleartext.</summary>
        UnencryptedNotAccepted,
        /// <summary>Implicit-TLS (465) is not implemented by the send path - refused, not silently converted.</summary>
        ImplicitTlsNotSupported,
        /// <summary>The host itself requires TLS - cleartext is refused, never silently allowed.</summary>
        ProviderRequiresEncryption,
    }

    /// <summary>What the wizard defaults to for a typed port.</summary>
    public static SmtpSecurity SuggestSecurityForPort(int port) => port switch
    {
        25 => SmtpSecurity.StartTls, // internal relays; cleartext is an explicit per-port choice
        587 => SmtpSecurity.StartTls,
        2525 => SmtpSecurity.StartTls,
        _ => SmtpSecurity.StartTls,
    };

    /// <summary>A safe attachment name from the transaction number.</summary>
    public static string AttachmentFileName(string transactionNumber)
    {
        // Keeps only ASCII letters, digits, '-' and '_'; "TX 12/5" becomes "kupon-TX125.pdf".
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (transactionNumber ?? string.Empty).Trim())
        {
            if (char.IsLetterOrDigit(ch) && ch < 128)
            {
                sb.Append(ch);
            }
            else if (ch is '-' or '_')
            {
                sb.Append(ch);
            }
        }

        // When nothing survives the filter, including null or blank input, the fixed name
        // "kupon.pdf" is used.
        return sb.Length == 0 ? "kupon.pdf" : $"kupon-{sb}.pdf";
    }
}
