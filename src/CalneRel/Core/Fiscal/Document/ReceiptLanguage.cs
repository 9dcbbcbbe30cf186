namespace CalneRel.Core.Fiscal.Document;

/// <summary>The language a coupon's static labels are printed in; Albanian is the fallback.</summary>
public enum ReceiptLanguage
{
    Albanian,
    English,
    Serbian,
}
