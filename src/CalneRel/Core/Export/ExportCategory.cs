namespace CalneRel.Core.Export;

/// <summary>What kind of file an export is.</summary>
public enum ExportCategory
{
    Coupons,
    Catalog,
    Audit,
    Support,
    Archives,
}
