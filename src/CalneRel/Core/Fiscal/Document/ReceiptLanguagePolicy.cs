namespace CalneRel.Core.Fiscal.Document;

/// <summary>Resolves the receipt UI language from the printing device's current culture.</summary>
public static class ReceiptLanguagePolicy
{
    /// <summary>English or Serbian for those cultures; every other culture, Albanian included, uses Albanian.</summary>
    public static ReceiptLanguage FromUiCulture(string twoLetterIsoLanguageName) =>
        (twoLetterIsoLanguageName ?? "").Trim().ToLowerInvariant() switch
        {
            "en" => ReceiptLanguage.English,
            "sr" => ReceiptLanguage.Serbian,
            _ => ReceiptLanguage.Albanian,
        };
}
