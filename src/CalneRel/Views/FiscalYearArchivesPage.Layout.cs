/*
 * Builds the archives page in code, with bound year and archive lists and a busy overlay.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class FiscalYearArchivesPage : SettingsSection
{
    /// <summary>
    /// The overlay is added last, so it covers the scrolling content while IsPageBusy is true.
    /// </summary>
    private void InitializeComponent()
    {
        Style StyleResource(string key) => (Style)Application.Current!.Resources[key];

        this.SetDynamicResource(VisualElement.BackgroundColorProperty, "Background");

        var rootGrid = new Grid();
        var scrollView = new ScrollView();

        var contentStack = new VerticalStackLayout
        {
            Padding = DeviceInfo.Idiom == DeviceIdiom.Phone
                ? new Thickness(16, 18, 16, 28)
                : new Thickness(34, 28, 34, 40),
            Spacing = 16,
            MaximumWidthRequest = 1180
        };

        var headerStack = new VerticalStackLayout { Spacing = 3 };
        var titleLabel = new Label
        {
            Text = AppResources.FiscalArchivesTitle,
            Style = StyleResource("SettingsPageTitle")
        };
        headerStack.Children.Add(titleLabel);
        var subtitleLabel = new Label
        {
            Text = AppResources.FiscalArchivesSubtitle,
            Style = StyleResource("BodyBase")
        };
        subtitleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        headerStack.Children.Add(subtitleLabel);
        contentStack.Children.Add(headerStack);

        contentStack.Children.Add(new SettingsErrorBanner());

        var policyBorder = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(14, 12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
        };
        policyBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerLow");
        policyBorder.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
        var policyLabel = new Label { Style = StyleResource("BodyBase") };
        policyLabel.SetBinding(Label.TextProperty, new Binding("PolicyNote"));
        policyLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        policyBorder.Content = policyLabel;
        contentStack.Children.Add(policyBorder);

        var statusBorder = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(14, 10),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
        };
        statusBorder.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasStatusBanner"));
        statusBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
        statusBorder.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
        var statusLabel = new Label { Style = StyleResource("BodyBase") };
        statusLabel.SetBinding(Label.TextProperty, new Binding("StatusBanner"));
        statusBorder.Content = statusLabel;
        contentStack.Children.Add(statusBorder);

        var eligibleHeaderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 4, 0, 0)
        };
        var eligibleHeaderLabel = new Label
        {
            Text = AppResources.FiscalArchivesEligibleHeader,
            Style = StyleResource("LabelCaps"),
            VerticalOptions = LayoutOptions.Center
        };
        eligibleHeaderLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        Grid.SetColumn(eligibleHeaderLabel, 0);
        eligibleHeaderGrid.Children.Add(eligibleHeaderLabel);
        var refreshButton = new Button
        {
            Text = AppResources.Refresh,
            Style = StyleResource("SecondaryButton")
        };
        Grid.SetColumn(refreshButton, 1);
        refreshButton.Clicked += OnRefreshClicked;
        eligibleHeaderGrid.Children.Add(refreshButton);
        contentStack.Children.Add(eligibleHeaderGrid);

        var noEligibleLabel = new Label
        {
            Text = AppResources.ArchiveNoEligibleYears,
            Style = StyleResource("BodyBase")
        };
        noEligibleLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNoEligibleYears"));
        noEligibleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        contentStack.Children.Add(noEligibleLabel);

        var eligibleYearsList = new VerticalStackLayout { Spacing = 12 };
        eligibleYearsList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("EligibleYears"));
        BindableLayout.SetItemTemplate(eligibleYearsList, new DataTemplate(CreateArchiveYearCard));
        contentStack.Children.Add(eligibleYearsList);

        var existingHeaderLabel = new Label
        {
            Text = AppResources.FiscalArchivesExistingHeader,
            Style = StyleResource("LabelCaps"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        existingHeaderLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        contentStack.Children.Add(existingHeaderLabel);

        var noArchivesLabel = new Label
        {
            Text = AppResources.ArchiveNoArchives,
            Style = StyleResource("BodyBase")
        };
        noArchivesLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNoArchives"));
        noArchivesLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        contentStack.Children.Add(noArchivesLabel);

        var archivesList = new VerticalStackLayout { Spacing = 12 };
        archivesList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Archives"));
        BindableLayout.SetItemTemplate(archivesList, new DataTemplate(CreateArchiveCard));
        contentStack.Children.Add(archivesList);

        scrollView.Content = contentStack;
        rootGrid.Children.Add(scrollView);

        var busyOverlay = new Grid { BackgroundColor = new Color(0f, 0f, 0f, 0.4f) };
        busyOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPageBusy"));
        var busyIndicator = new ActivityIndicator
        {
            Color = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsPageBusy"));
        busyOverlay.Children.Add(busyIndicator);
        rootGrid.Children.Add(busyOverlay);

        Content = rootGrid;
    }
}
