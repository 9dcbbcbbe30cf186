/*
 * Builds one diagnostic row in code: a rounded card holding a grid, with a pill-shaped status
 * badge in a fixed-width left column and a title over a detail line in the right column. The
 * labels bind to StatusLabel, StatusColor, Title and Detail on whatever binding context the row is
 * given. Text styles are resolved once, while the row is built, by FindStyle, which searches
 * parentValues and then the application resources. Background and detail colours come from dynamic
 * resources instead.
 */
#pragma warning disable
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace CalneRel.Views
{
    public partial class ConnectorSettingsPage : SettingsSection
    {
        private sealed partial class DiagRowTemplate
        {
            /// <summary>
            /// Each call builds a new, separate control tree, so rows share no controls. Every
            /// FindStyle call runs here, so a missing style key makes this method throw before any
            /// row appears.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var statusLabel = new Label();
                statusLabel.SetBinding(Label.TextProperty, "StatusLabel");
                statusLabel.Style = FindStyle("LabelCaps");
                // The bound colour overrides any text colour set by the LabelCaps style.
                statusLabel.SetBinding(Label.TextColorProperty, "StatusColor");

                // The 999 corner radius is larger than half of any badge height, so both ends are
                // fully rounded into a pill shape.
                var statusBadge = new Border
                {
                    Padding = new Thickness(8d, 2d),
                    StrokeThickness = 0d,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(999d, 999d, 999d, 999d) },
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                };
                // With HorizontalOptions set to Start, the badge is only as wide as its text
                // rather than filling the whole 84-unit column.
                Grid.SetColumn(statusBadge, 0);
                // A dynamic resource, unlike the styles, follows theme changes while the row is
                // shown.
                statusBadge.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
                statusBadge.Content = statusLabel;

                var titleLabel = new Label();
                titleLabel.SetBinding(Label.TextProperty, "Title");
                titleLabel.Style = FindStyle("BodyBase");

                var detailLabel = new Label();
                detailLabel.SetBinding(Label.TextProperty, "Detail");
                detailLabel.Style = FindStyle("BodyCompact");
                detailLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

                var textStack = new VerticalStackLayout { Spacing = 0d };
                // The star column takes what is left after the 84-unit column and the 10-unit
                // spacing; a 300-wide grid, for example, leaves 206 for the text.
                Grid.SetColumn(textStack, 1);
                textStack.Children.Add(titleLabel);
                textStack.Children.Add(detailLabel);

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(new GridLength(84d)),
                        new ColumnDefinition(GridLength.Star)),
                    ColumnSpacing = 10d,
                };
                grid.Children.Add(statusBadge);
                grid.Children.Add(textStack);

                var card = new Border
                {
                    StrokeThickness = 0d,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(4d, 4d, 4d, 4d) },
                    Padding = new Thickness(12d, 8d),
                };
                // The card background is a dynamic resource like the badge background, so whole
                // rows recolour when the theme changes.
                card.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
                card.Content = grid;
                return card;
            }

            private Style FindStyle(string key)
            {
                // Searched in order, so the first element in parentValues holding the key wins
                // over later ones and over the application resources.
                foreach (var parent in parentValues)
                {
                    // Entries that are not VisualElements are skipped without being checked.
                    if (parent is VisualElement element && element.Resources.TryGetValue(key, out var value))
                        return (Style)value;
                }

                // When Application.Current is null, the lookup is skipped and the method goes
                // straight to the exception.
                var application = Application.Current;
                if (application != null && application.Resources.TryGetValue(key, out var appValue))
                    return (Style)appValue;

                // Missing keys fail here when the row is built. A key that maps to something other
                // than a Style fails at the cast instead.
                throw new KeyNotFoundException($"Static resource '{key}' not found.");
            }
        }
    }
}
#pragma warning restore
