/*
 * Builds in code the visual tree for one ledger list row. An outer two-column grid puts a thin
 * colored bar beside a three-column content grid, which holds a sequence number, two stacked
 * detail lines and a time. Every label binds through a typed lambda to a LedgerRowView, so the row
 * expects that type as its binding context. Theme colors are set as dynamic resources, so they
 * follow resource changes at runtime.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class FiscalLedgerPage : ContentPage
{
    private sealed partial class LedgerRowTemplate
    {
        /// <summary>
        /// Each call creates new controls and returns the root grid typed as object.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Column 0 is fixed at 3 units to match the bar's WidthRequest, and zero spacing keeps
            // the bar flush against the content.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3)),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 0
            };

            var phaseBar = new BoxView
            {
                WidthRequest = 3,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(phaseBar, 0);
            // The bar color is bound to PhaseColor, the same value that colors the phase label's
            // text, so the bar and the phase name always share a color.
            phaseBar.SetBinding(BoxView.ColorProperty, static (LedgerRowView row) => row.PhaseColor);
            rowGrid.Children.Add(phaseBar);

            // The columns are 52 units for the sequence number, a star column for the details and
            // an auto column sized to the time text. The padding is 13 horizontally and 9
            // vertically.
            var contentGrid = new Grid
            {
                Padding = new Thickness(13, 9),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(52)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12
            };
            // Without this, contentGrid would default to column 0 and overlap the bar.
            Grid.SetColumn(contentGrid, 1);

            var seqLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(seqLabel, 0);
            seqLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.SeqText);
            seqLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            contentGrid.Children.Add(seqLabel);

            // The details stack holds two lines: phase with verdict, then transaction number with
            // Nuikf.
            var detailsStack = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(detailsStack, 1);

            var phaseLine = new HorizontalStackLayout { Spacing = 9 };

            var phaseLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            };
            phaseLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.Phase);
            phaseLabel.SetBinding(Label.TextColorProperty, static (LedgerRowView row) => row.PhaseColor);
            phaseLine.Children.Add(phaseLabel);

            // TailTruncation ends long verdict text with an ellipsis when its width is limited.
            var verdictLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            verdictLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.Verdict);
            verdictLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            phaseLine.Children.Add(verdictLabel);

            detailsStack.Children.Add(phaseLine);

            var idLine = new HorizontalStackLayout { Spacing = 9 };

            var transactionLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 11
            };
            transactionLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.TransactionNumber);
            // The transaction number alone uses OnSurface rather than OnSurfaceVariant, so it
            // stands out from the other text.
            transactionLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
            idLine.Children.Add(transactionLabel);

            var nuikfLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 11
            };
            nuikfLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.Nuikf);
            nuikfLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            idLine.Children.Add(nuikfLabel);

            detailsStack.Children.Add(idLine);
            contentGrid.Children.Add(detailsStack);

            var timeLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 10.5,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(timeLabel, 2);
            timeLabel.SetBinding(Label.TextProperty, static (LedgerRowView row) => row.TimeText);
            timeLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            contentGrid.Children.Add(timeLabel);

            // The separator spans all three columns and is pinned to the bottom by End alignment.
            // It sits inside contentGrid's padding, so it is inset from the row edges.
            var separator = new BoxView
            {
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.End,
                Opacity = 0.5
            };
            Grid.SetColumnSpan(separator, 3);
            separator.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");
            contentGrid.Children.Add(separator);

            rowGrid.Children.Add(contentGrid);
            return rowGrid;
        }
    }
}
