/*
 * Builds, in code, a DataTemplate for one product import row. Each row is a single-row Grid of ten
 * columns, and each cell is a vertically centred Label bound by property name to a
 * ProductImportRowVm member. CreateRowTemplate lays out the grid, and CreateCell makes each bound
 * Label.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ProductImportPage : ContentPage
{
    public ProductImportPage()
    {
    }

    private static DataTemplate CreateRowTemplate()
    {
        // The factory builds a fresh Grid each time the template is instantiated, so rows share no
        // controls.
        return new DataTemplate(() =>
        {
            // The column indices used below must match these definitions. Name (column 2) and
            // Reason (column 9) split the leftover space equally, and the other columns size to
            // their content.
            var grid = new Grid
            {
                Padding = new Thickness(4),
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            grid.Add(CreateCell(nameof(ProductImportRowVm.SourceRow)), 0, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.Code)), 1, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.Name)), 2, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.PriceText)), 3, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.UnitText)), 4, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.CategoryText)), 5, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.GoodsCategoryText)), 6, 0);
            grid.Add(CreateCell(nameof(ProductImportRowVm.Tax)), 7, 0);

            var actionLabel = CreateCell(nameof(ProductImportRowVm.ActionText));
            // ClassId holds ActionKind alongside the displayed ActionText, so the label keeps the
            // kind value apart from its text.
            actionLabel.SetBinding(Element.ClassIdProperty, nameof(ProductImportRowVm.ActionKind));
            grid.Add(actionLabel, 8, 0);

            grid.Add(CreateCell(nameof(ProductImportRowVm.Reason)), 9, 0);

            return grid;
        });
    }

    private static Label CreateCell(string path)
    {
        var label = new Label { VerticalTextAlignment = TextAlignment.Center };
        // The path names no source, so it resolves against the label's inherited BindingContext.
        label.SetBinding(Label.TextProperty, path);
        return label;
    }
}
