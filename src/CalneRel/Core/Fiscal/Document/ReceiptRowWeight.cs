namespace CalneRel.Core.Fiscal.Document;

/// <summary>How heavily a two-column row is printed.</summary>
public enum ReceiptRowWeight
{
    Normal,
    Emphasis,
    GrandTotal,
}
