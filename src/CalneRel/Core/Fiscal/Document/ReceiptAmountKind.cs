namespace CalneRel.Core.Fiscal.Document;

/// <summary>What the value of a two-column row is: no amount, an amount with the currency mark, or a bare amount.</summary>
public enum ReceiptAmountKind
{
    NotAnAmount,
    Currency,
    Bare,
}
