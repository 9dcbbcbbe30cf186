using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

public partial class ReceiptMonitoringSettingsPage
{
    /// <summary>
    /// The activity row of ReceiptMonitoringSettingsPage.xaml, built in code: a FileProcessingActivity
    /// with its status icon, file name, message and time, and a colour bar from IsSuccess.
    /// </summary>
    private sealed class ActivityItemTemplate
    {
        public ReceiptMonitoringSettingsPage root = null!;

        public object LoadDataTemplate()
        {
            // Column 0 is the fixed 3-unit status bar and column 1 holds the body.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3)),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 0
            };

            var bar = new BoxView { WidthRequest = 3, VerticalOptions = LayoutOptions.Fill };
            bar.SetDynamicResource(BoxView.ColorProperty, "Tertiary");
            // The bar shows Tertiary by default. While IsSuccess is false the trigger sets Error,
            // and the default comes back once it turns true.
            var failed = new DataTrigger(typeof(BoxView))
            {
                Binding = new Binding(nameof(FileProcessingActivity.IsSuccess)),
                Value = false
            };
            // The value is a DynamicResource rather than a looked-up colour, so a failed row still
            // follows theme changes.
            failed.Setters.Add(new Setter { Property = BoxView.ColorProperty, Value = new Microsoft.Maui.Controls.Internals.DynamicResource("Error") });
            bar.Triggers.Add(failed);
            row.Children.Add(bar);

            var body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12,
                Padding = new Thickness(15, 12)
            };
            Grid.SetColumn(body, 1);

            var icon = new Label { FontSize = 17, VerticalOptions = LayoutOptions.Center };
            icon.SetBinding(Label.TextProperty, new Binding(nameof(FileProcessingActivity.StatusIcon)));
            body.Children.Add(icon);

            var texts = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(texts, 1);
            var fileName = new Label { Style = FindStyle("TitleMd") };
            fileName.SetBinding(Label.TextProperty, new Binding(nameof(FileProcessingActivity.FileName)));
            texts.Children.Add(fileName);
            var message = new Label { Style = FindStyle("BodySm"), LineBreakMode = LineBreakMode.TailTruncation };
            message.SetBinding(Label.TextProperty, new Binding(nameof(FileProcessingActivity.Message)));
            texts.Children.Add(message);
            body.Children.Add(texts);

            var time = new Label { Style = FindStyle("AuditCode"), VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(time, 2);
            time.SetBinding(Label.TextProperty, new Binding(nameof(FileProcessingActivity.Time)));
            body.Children.Add(time);

            // The divider spans only the body's three columns and sits at the bottom, so it never
            // runs under the bar. The body's padding insets it 15 on each side.
            var divider = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.End };
            Grid.SetColumnSpan(divider, 3);
            divider.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");
            body.Children.Add(divider);

            row.Children.Add(body);
            return row;
        }

        /// <summary>
        /// The resource indexer throws if the key is missing. Application.Current must exist by the
        /// time a row is built.
        /// </summary>
        private static Style FindStyle(string key) => (Style)Application.Current!.Resources[key];
    }
}
