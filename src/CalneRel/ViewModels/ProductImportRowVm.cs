/*
 * Init-only display record for one row of a product import: its source row number, the product
 * fields as text, an action kind and text, and a reason. Strings default to empty rather than
 * null.
 */
namespace CalneRel.ViewModels;

public sealed class ProductImportRowVm
{
    public int SourceRow { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string PriceText { get; init; } = "";
    public string UnitText { get; init; } = "";
    public string CategoryText { get; init; } = "";
    public string GoodsCategoryText { get; init; } = "";
    public string Tax { get; init; } = "";
    public string ActionKind { get; init; } = "";
    public string ActionText { get; init; } = "";
    public string Reason { get; init; } = "";
}
