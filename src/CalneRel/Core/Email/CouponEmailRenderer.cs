/*
 * Declares two immutable records: one carries a coupon email's string values and a logo flag, the
 * other its label texts.
 */
namespace CalneRel.Core.Email;

/// <summary>
/// Positional record, so equality compares every field.
/// </summary>
public sealed record CouponEmailFacts(
    string BusinessName,
    string UnitName,
    string City,
    string CouponTitle,
    string CouponNumber,
    string IssuedAtText,
    string GrandTotalText,
    string Nuikf,
    string TelradorIdentifier,
    bool HasLogo);

public sealed record CouponEmailLabels(
    string SubjectFormat,
    string Greeting,
    string Intro,
    string CouponNumberLabel,
    string DateLabel,
    string TotalLabel,
    string NuikfLabel,
    string VerifyNote,
    string CopyNote);
