namespace CalneRel.Core.Fiscal.Document;

/// <summary>How a full-width rule is drawn; see <see cref="ReceiptRuleMetrics"/>.</summary>
public enum ReceiptRuleStyle
{
    Hairline,
    Band,
    Heavy,
    Solid,
}
