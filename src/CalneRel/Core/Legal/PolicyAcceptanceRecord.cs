namespace CalneRel.Core.Legal;

/// <summary>One recorded acceptance of the legal policy bundle (Terms + Privacy).</summary>
public sealed record PolicyAcceptanceRecord
{
    public string BundleVersion { get; init; } = "";
    public string TermsVersion { get; init; } = "";
    public string PrivacyVersion { get; init; } = "";
    public DateTime AcceptedAtUtc { get; init; }
    public int AcceptedByUserId { get; init; }
    public string AcceptedByUsername { get; init; } = "";
    public string AppVersion { get; init; } = "";
}
