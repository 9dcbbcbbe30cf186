/*
 * Turns receipt label keys into the text printed in Albanian, English or Serbian. For picks one of
 * three ordinal-keyed dictionaries, and any language value other than English or Serbian gets
 * Albanian. Resolve looks a key up in the chosen dictionary, then in Albanian, and finally returns
 * the key itself, so a lookup never throws for a key that is not there. Keys reports the key names
 * from their own array, which the lookups do not read. All tables are static and built once, so
 * any renderer that calls these members reads the same text.
 */
namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The receipt's static UI vocabulary, per language. The static labels the renderers put on the page
/// live in this one type, so a label is never translated twice.
/// </summary>
public static class ReceiptLabels
{
    /// <summary>The static labels for the given language; Albanian for any other value.</summary>
    public static IReadOnlyDictionary<string, string> For(ReceiptLanguage language) => language switch
    {
        ReceiptLanguage.English => English,
        ReceiptLanguage.Serbian => Serbian,
        _ => Albanian,
    };

    /// <summary>Resolves one label in the given language, falling back to Albanian; unknown keys are returned unchanged.</summary>
    public static string Resolve(string key, ReceiptLanguage language)
        => string.IsNullOrWhiteSpace(key)
            ? ""
            : For(language).GetValueOrDefault(key) ?? Albanian.GetValueOrDefault(key, key);

    /// <summary>
    /// Returns the AllKeys array typed as a read-only list, so callers can list every label name
    /// without going through Resolve. The list comes only from AllKeys and not from the
    /// dictionaries below, so it is only as complete as that array is kept.
    /// </summary>
    public static IReadOnlyList<string> Keys => AllKeys;

    /// <summary>
    /// Names every label key, grouped roughly in the order they appear on the receipt: titles and
    /// reasons, taxpayer and unit details, column headings, totals, identifiers, change and payment
    /// methods. Adding a label to the dictionaries without adding it here leaves it out of Keys,
    /// though Resolve will still find it.
    /// </summary>
    private static readonly string[] AllKeys =
    {
        "CouponTitleSale", "CouponTitleReturn", "CouponTitleCancellation", "CouponTitleCopy",
        "ReasonReturn", "ReasonCancellation", "OriginalCouponNumber", "OriginalIssuedAt",
        "Taxpayer", "UnitName", "UnitNumber", "UnitAddress", "City", "Phone", "Nui",
        "VatNumber", "Operator", "ColumnItem", "ColumnQtyPrice", "ColumnAmount",
        "Subtotal", "DiscountLine", "DiscountTotal", "TotalVat", "GrandTotal", "PaymentMethod", "Vat", "TotalWithoutVat",
        "ItemCount", "ReturnedItemsHeader", "TotalReturned", "TotalRemaining", "ReturnedItemCount",
        "IssuedAt", "TelradorIdentifier", "Nuikf", "DailyCouponNumber", "StampOffline", "ECoupon",
        "Change", "PaymentCash", "PaymentCard", "PaymentCheque", "PaymentVoucher", "PaymentCrypto", "PaymentBankTransfer", "PaymentSms", "PaymentOther"
    };

    /// <summary>
    /// Used both for the Albanian language and as the fallback for any key missing from the English
    /// or Serbian table. If a key is missing here too, Resolve returns the key text itself, for
    /// example Resolve("Foo", English) gives "Foo". The ordinal comparer makes matching
    /// case-sensitive, so "grandtotal" does not find "GrandTotal" and falls through to the key
    /// text.
    /// </summary>
    private static readonly Dictionary<string, string> Albanian = new(StringComparer.Ordinal)
    {
        // TOP
        ["CouponTitleSale"] = "KUPON FISKAL", ["CouponTitleReturn"] = "KUPON FISKAL KTHIMI",
        ["CouponTitleCancellation"] = "KUPON FISKAL I ANULUAR", ["CouponTitleCopy"] = "KUPON FISKAL - KOPJE",
        ["ReasonReturn"] = "ARSYEJA E KTHIMIT", ["ReasonCancellation"] = "ARSYEJA E ANULIMIT",
        ["OriginalCouponNumber"] = "KUPON FISKAL NR.", ["OriginalIssuedAt"] = "DATË:",
        ["Taxpayer"] = "TATIMPAGUESI", ["UnitName"] = "EMRI I NJËSISË", ["UnitNumber"] = "NUMRI I NJËSISË",
        ["UnitAddress"] = "ADRESA E NJËSISË", ["City"] = "VENDI",
        ["Phone"] = "TELEFONI", ["Nui"] = "NF-NUI", ["VatNumber"] = "NUMRI I TVSH-SË", ["Operator"] = "EMRI I PUNËTORIT",
        // BODY
        ["ColumnItem"] = "ARTIKULLI", ["ColumnQtyPrice"] = "SASIA X ÇMIMI", ["ColumnAmount"] = "SHUMA",
        // BOTTOM
        ["Subtotal"] = "NËNTOTALI", ["DiscountLine"] = "Ulje", ["DiscountTotal"] = "ULJE",
        ["GrandTotal"] = "TOTALI PËR PAGESË", ["PaymentMethod"] = "MËNYRA E PAGESËS",
        ["Vat"] = "TVSH", ["TotalWithoutVat"] = "TOTALI PA TVSH", ["TotalVat"] = "TOTALI TVSH",
        ["ItemCount"] = "ARTIKUJ", ["ReturnedItemsHeader"] = "KTHIMI I ARTIKUJVE",
        ["TotalReturned"] = "TOTALI I KTHIMIT", ["TotalRemaining"] = "TOTALI I MBETUR", ["ReturnedItemCount"] = "ARTIKUJ TË KTHYER",
        ["IssuedAt"] = "DATA DHE ORA", ["TelradorIdentifier"] = "NR. IDENTIFIKUES I TELRADOR", ["Nuikf"] = "NUIKF",
        ["DailyCouponNumber"] = "KUPON FISKAL DITOR NR.", ["StampOffline"] = "OFFLINE",
        ["ECoupon"] = "e-kuponi", ["Change"] = "KUSURI"
        , ["PaymentCash"] = "PARA TË GATSHME", ["PaymentCard"] = "KARTELË", ["PaymentCheque"] = "ÇEK", ["PaymentVoucher"] = "KUPON", ["PaymentCrypto"] = "KRIPTOVALUTË", ["PaymentBankTransfer"] = "VIRMAN", ["PaymentSms"] = "SMS", ["PaymentOther"] = "TJETËR"
    };

    /// <summary>
    /// Looked up first when the language is English. If a key is not found here, Resolve falls back
    /// to the Albanian text rather than the key. For example, Resolve("Change", English) gives
    /// "CHANGE", while a blank or null key gives "" before any dictionary is read.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["CouponTitleSale"] = "FISCAL COUPON", ["CouponTitleReturn"] = "FISCAL RETURN COUPON",
        ["CouponTitleCancellation"] = "CANCELLED FISCAL COUPON", ["CouponTitleCopy"] = "FISCAL COUPON - COPY",
        ["ReasonReturn"] = "REASON FOR RETURN", ["ReasonCancellation"] = "REASON FOR CANCELLATION",
        ["OriginalCouponNumber"] = "FISCAL COUPON NO.", ["OriginalIssuedAt"] = "DATE:",
        ["Taxpayer"] = "TAXPAYER", ["UnitName"] = "UNIT NAME", ["UnitNumber"] = "UNIT NUMBER",
        ["UnitAddress"] = "UNIT ADDRESS", ["City"] = "CITY",
        ["Phone"] = "PHONE", ["Nui"] = "BUSINESS NO.", ["VatNumber"] = "VAT NUMBER", ["Operator"] = "OPERATOR",
        ["ColumnItem"] = "ITEM", ["ColumnQtyPrice"] = "QTY X PRICE", ["ColumnAmount"] = "AMOUNT",
        ["Subtotal"] = "SUBTOTAL", ["DiscountLine"] = "Discount", ["DiscountTotal"] = "DISCOUNT",
        ["GrandTotal"] = "TOTAL DUE", ["PaymentMethod"] = "PAYMENT METHOD", ["Vat"] = "VAT", ["TotalWithoutVat"] = "TOTAL EXCL. VAT", ["TotalVat"] = "TOTAL VAT",
        ["ItemCount"] = "ITEMS", ["ReturnedItemsHeader"] = "RETURNED ITEMS",
        ["TotalReturned"] = "TOTAL RETURNED", ["TotalRemaining"] = "TOTAL REMAINING", ["ReturnedItemCount"] = "RETURNED ITEMS",
        ["IssuedAt"] = "DATE AND TIME", ["TelradorIdentifier"] = "TELRADOR IDENTIFIER NO.", ["Nuikf"] = "NUIKF",
        ["DailyCouponNumber"] = "DAILY FISCAL COUPON NO.", ["StampOffline"] = "OFFLINE",
        ["ECoupon"] = "e-coupon", ["Change"] = "CHANGE"
        , ["PaymentCash"] = "CASH", ["PaymentCard"] = "CARD", ["PaymentCheque"] = "CHEQUE", ["PaymentVoucher"] = "VOUCHER", ["PaymentCrypto"] = "CRYPTOCURRENCY", ["PaymentBankTransfer"] = "BANK TRANSFER", ["PaymentSms"] = "SMS", ["PaymentOther"] = "OTHER"
    };

    /// <summary>
    /// Looked up first when the language is Serbian, with the same Albanian fallback as English.
    /// For example, Resolve("Change", Serbian) gives "KUSUR". Some entries, such as "NUIKF",
    /// "OFFLINE" and "SMS", have the same text in all three tables, so the printed value does not
    /// change with the language.
    /// </summary>
    private static readonly Dictionary<string, string> Serbian = new(StringComparer.Ordinal)
    {
        ["CouponTitleSale"] = "FISKALNI RAČUN", ["CouponTitleReturn"] = "FISKALNI RAČUN POVRAĆAJA",
        ["CouponTitleCancellation"] = "PONIŠTENI FISKALNI RAČUN", ["CouponTitleCopy"] = "FISKALNI RAČUN - KOPIJA",
        ["ReasonReturn"] = "RAZLOG POVRAĆAJA", ["ReasonCancellation"] = "RAZLOG PONIŠTENJA",
        ["OriginalCouponNumber"] = "FISKALNI RAČUN BR.", ["OriginalIssuedAt"] = "DATUM:",
        ["Taxpayer"] = "PORESKI OBVEZNIK", ["UnitName"] = "NAZIV JEDINICE", ["UnitNumber"] = "BROJ JEDINICE",
        ["UnitAddress"] = "ADRESA JEDINICE", ["City"] = "MESTO",
        ["Phone"] = "TELEFON", ["Nui"] = "MATIČNI BROJ", ["VatNumber"] = "PDV BROJ", ["Operator"] = "IME RADNIKA",
        ["ColumnItem"] = "ARTIKAL", ["ColumnQtyPrice"] = "KOLIČINA X CENA", ["ColumnAmount"] = "IZNOS",
        ["Subtotal"] = "MEĐUZBIR", ["DiscountLine"] = "Popust", ["DiscountTotal"] = "POPUST",
        ["GrandTotal"] = "UKUPNO ZA PLAĆANJE", ["PaymentMethod"] = "NAČIN PLAĆANJA", ["Vat"] = "PDV", ["TotalWithoutVat"] = "UKUPNO BEZ PDV", ["TotalVat"] = "UKUPNO PDV",
        ["ItemCount"] = "ARTIKALA", ["ReturnedItemsHeader"] = "VRAĆENI ARTIKLI",
        ["TotalReturned"] = "UKUPNO VRAĆENO", ["TotalRemaining"] = "UKUPNO PREOSTALO", ["ReturnedItemCount"] = "VRAĆENIH ARTIKALA",
        ["IssuedAt"] = "DATUM I VREME", ["TelradorIdentifier"] = "TELRADOR IDENTIFIKACIONI BR.", ["Nuikf"] = "NUIKF",
        ["DailyCouponNumber"] = "DNEVNI FISKALNI RAČUN BR.", ["StampOffline"] = "OFFLINE",
        ["ECoupon"] = "e-račun", ["Change"] = "KUSUR"
        , ["PaymentCash"] = "GOTOVINA", ["PaymentCard"] = "KARTICA", ["PaymentCheque"] = "ČEK", ["PaymentVoucher"] = "VAUČER", ["PaymentCrypto"] = "KRIPTOVALUTA", ["PaymentBankTransfer"] = "VIRMAN", ["PaymentSms"] = "SMS", ["PaymentOther"] = "OSTALO"
    };
}
