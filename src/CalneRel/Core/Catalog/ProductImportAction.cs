namespace CalneRel.Core.Catalog;

/// <summary>What applying one preview row does to the catalog.</summary>
public enum ProductImportAction
{
    Insert,
    Update,
    Reject,
}
