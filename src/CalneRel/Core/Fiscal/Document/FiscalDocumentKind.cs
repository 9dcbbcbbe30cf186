namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The kind of fiscal document a snapshot freezes; stored as its integer in
/// <see cref="FiscalReceiptSnapshot.DocumentKind"/>. Two vocabularies are in use, so Original,
/// Refund and Correction name the same values as Sale, Return and Cancellation.
/// </summary>
public enum FiscalDocumentKind
{
    Sale = 0,
    Return = 1,
    Cancellation = 2,

    Original = Sale,
    Refund = Return,
    Correction = Cancellation,
}
