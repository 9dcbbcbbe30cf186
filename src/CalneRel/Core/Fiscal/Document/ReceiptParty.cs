namespace CalneRel.Core.Fiscal.Document;

/// <summary>The taxpayer and unit block printed at the head of a coupon.</summary>
public sealed record ReceiptParty(
    string TaxpayerName,
    string UnitName,
    string UnitNumber,
    string UnitAddress,
    string City,
    string Phone,
    string Nui,
    string VatNumber);
