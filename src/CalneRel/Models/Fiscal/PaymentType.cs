namespace CalneRel.Models.Fiscal;

/// <summary>
/// The payment type of a <see cref="Payment"/>. No member is named anywhere in the repo yet.
/// </summary>
public enum PaymentType
{
}
