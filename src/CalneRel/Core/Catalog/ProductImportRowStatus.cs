namespace CalneRel.Core.Catalog;

/// <summary>Validation status of one preview row.</summary>
public enum ProductImportRowStatus
{
    Ok,
    Warning,
    Error,
}
