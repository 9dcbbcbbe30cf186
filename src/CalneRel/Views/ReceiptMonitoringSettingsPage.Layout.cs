/*
 * Builds the page's whole visual tree in code, wires button and switch events to handlers, and
 * binds statistics, the activity list and the busy spinner to the binding context's properties.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class ReceiptMonitoringSettingsPage : SettingsSection
{
    private Switch LegacyEnableSwitch;
    private Label FolderPathLabel;
    private Label WatcherStatusLabel;
    private Button ToggleButton;
    private Label ActivityEmptyLabel;

    /// <summary>
    /// Checks the page's own resources first, then falls back to the application's, which throws if
    /// the key is absent from both.
    /// </summary>
    private Style FindStyle(string key)
        => Resources.TryGetValue(key, out var value)
            ? (Style)value
            : (Style)Application.Current!.Resources[key];

    /// <summary>
    /// The attribute tells the nullable analysis that these five fields are assigned once this
    /// method returns.
    /// </summary>
    [MemberNotNull(nameof(LegacyEnableSwitch), nameof(FolderPathLabel), nameof(WatcherStatusLabel),
        nameof(ToggleButton), nameof(ActivityEmptyLabel))]
    private void InitializeComponent()
    {
        this.SetDynamicResource(BackgroundColorProperty, "Background");

        var rootGrid = new Grid();
        Grid.SetColumn(rootGrid, 1);

        var scrollView = new ScrollView();
        var contentGrid = new Grid
        {
            Padding = new Thickness(34, 28, 34, 30),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 18
        };

        // Header
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        var headerText = new VerticalStackLayout { Spacing = 5 };
        headerText.Children.Add(new Label
        {
            Text = AppResources.LegacyReceiptImportTitle,
            Style = FindStyle("SettingsPageTitle")
        });
        var subtitleLabel = new Label
        {
            Text = AppResources.MonitoringPageSubtitle,
            Style = FindStyle("BodyBase")
        };
        subtitleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        headerText.Children.Add(subtitleLabel);
        headerGrid.Children.Add(headerText);

        var refreshButton = new Button
        {
            Text = AppResources.MonitoringRefreshStatsBtn,
            Style = FindStyle("SecondaryButton"),
            VerticalOptions = LayoutOptions.Start
        };
        Grid.SetColumn(refreshButton, 1);
        refreshButton.Clicked += OnRefreshStatsClicked;
        headerGrid.Children.Add(refreshButton);
        contentGrid.Children.Add(headerGrid);

        var errorBanner = new SettingsErrorBanner();
        Grid.SetRow(errorBanner, 1);
        contentGrid.Children.Add(errorBanner);

        // Monitoring card
        var monitoringCard = new Border { Style = FindStyle("SettingsCard") };
        Grid.SetRow(monitoringCard, 2);
        var monitoringStack = new VerticalStackLayout { Spacing = 14 };

        var warningColor = Color.FromRgb(251, 191, 36);
        var deprecatedBorder = new Border
        {
            Stroke = new SolidColorBrush(warningColor),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
            Padding = new Thickness(14, 10)
        };
        deprecatedBorder.SetDynamicResource(BackgroundColorProperty, "SurfaceContainerHigh");
        deprecatedBorder.Content = new Label
        {
            Text = AppResources.LegacyReceiptImportDeprecatedWarning,
            Style = FindStyle("BodyCompact"),
            TextColor = warningColor,
            LineBreakMode = LineBreakMode.WordWrap
        };
        monitoringStack.Children.Add(deprecatedBorder);

        var enableGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 10
        };
        var enableLabel = new Label
        {
            Text = AppResources.LegacyReceiptImportEnableLabel,
            Style = FindStyle("BodyBase"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(enableLabel, 0);
        enableLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        enableGrid.Children.Add(enableLabel);

        LegacyEnableSwitch = new Switch();
        Grid.SetColumn(LegacyEnableSwitch, 1);
        LegacyEnableSwitch.Toggled += OnLegacyEnableToggled;
        LegacyEnableSwitch.SetDynamicResource(Switch.OnColorProperty, "Primary");
        LegacyEnableSwitch.SetDynamicResource(Switch.ThumbColorProperty, "OnPrimary");
        enableGrid.Children.Add(LegacyEnableSwitch);
        monitoringStack.Children.Add(enableGrid);

        monitoringStack.Children.Add(new BoxView { Style = FindStyle("CardDivider") });

        var folderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };
        var folderIconChip = new Border
        {
            Style = FindStyle("CardIconChip"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(folderIconChip, 0);
        folderIconChip.SetDynamicResource(BackgroundColorProperty, "PrimaryContainer");
        var folderIconGlyph = new Label { Text = "\uF190", Style = FindStyle("CardIconGlyph") };
        folderIconGlyph.SetDynamicResource(Label.TextColorProperty, "OnPrimaryContainer");
        folderIconChip.Content = folderIconGlyph;
        folderGrid.Children.Add(folderIconChip);

        var folderText = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(folderText, 1);
        folderText.Children.Add(new Label
        {
            Text = AppResources.MonitoringWatchedFolderTitle,
            Style = FindStyle("SettingsSectionTitle")
        });
        FolderPathLabel = new Label
        {
            Style = FindStyle("AuditCode"),
            LineBreakMode = LineBreakMode.MiddleTruncation
        };
        folderText.Children.Add(FolderPathLabel);
        folderGrid.Children.Add(folderText);

        var statusPill = new Border
        {
            Style = FindStyle("SettingsStatusPill"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(statusPill, 2);
        WatcherStatusLabel = new Label { Style = FindStyle("BodySm") };
        statusPill.Content = WatcherStatusLabel;
        folderGrid.Children.Add(statusPill);
        monitoringStack.Children.Add(folderGrid);

        monitoringStack.Children.Add(new BoxView { Style = FindStyle("CardDivider") });

        var buttonBar = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start
        };
        var chooseFolderButton = new Button
        {
            Text = AppResources.MonitoringChooseFolderBtn,
            Style = FindStyle("PrimaryButton"),
            Margin = new Thickness(0, 0, 9, 9)
        };
        chooseFolderButton.Clicked += OnChooseFolderClicked;
        buttonBar.Children.Add(chooseFolderButton);

        ToggleButton = new Button
        {
            Text = AppResources.MonitoringStartBtn,
            Style = FindStyle("SecondaryButton"),
            Margin = new Thickness(0, 0, 9, 9)
        };
        ToggleButton.Clicked += OnToggleClicked;
        buttonBar.Children.Add(ToggleButton);

        var openFolderButton = new Button
        {
            Text = AppResources.ConnectorOpenQuarantine,
            Style = FindStyle("SecondaryButton"),
            Margin = new Thickness(0, 0, 9, 9)
        };
        openFolderButton.Clicked += OnOpenFolderClicked;
        buttonBar.Children.Add(openFolderButton);

        var createTestButton = new Button
        {
            Text = AppResources.MonitoringCreateTestFileBtn,
            Style = FindStyle("SecondaryButton"),
            Margin = new Thickness(0, 0, 9, 9)
        };
        createTestButton.Clicked += OnCreateTestClicked;
        buttonBar.Children.Add(createTestButton);
        monitoringStack.Children.Add(buttonBar);

        monitoringCard.Content = monitoringStack;
        contentGrid.Children.Add(monitoringCard);

        // Statistics and activity
        var bottomGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(220)),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 18
        };
        Grid.SetRow(bottomGrid, 3);

        var statsStack = new VerticalStackLayout { Spacing = 12 };

        var processedCard = new Border { Style = FindStyle("SettingsCard") };
        var processedStack = new VerticalStackLayout { Spacing = 5 };
        processedStack.Children.Add(new Label
        {
            Text = AppResources.MonitoringProcessedLabel,
            Style = FindStyle("LabelCaps")
        });
        var totalCountLabel = new Label();
        totalCountLabel.SetBinding(Label.TextProperty, new Binding("TotalCount"));
        totalCountLabel.Style = FindStyle("SettingsPageTitle");
        processedStack.Children.Add(totalCountLabel);
        processedCard.Content = processedStack;
        statsStack.Children.Add(processedCard);

        var succeededCard = new Border { Style = FindStyle("SettingsCard") };
        var succeededStack = new VerticalStackLayout { Spacing = 5 };
        succeededStack.Children.Add(new Label
        {
            Text = AppResources.MonitoringSucceededLabel,
            Style = FindStyle("LabelCaps")
        });
        var successCountLabel = new Label();
        successCountLabel.SetBinding(Label.TextProperty, new Binding("SuccessCount"));
        successCountLabel.Style = FindStyle("SettingsPageTitle");
        successCountLabel.SetDynamicResource(Label.TextColorProperty, "Tertiary");
        succeededStack.Children.Add(successCountLabel);
        succeededCard.Content = succeededStack;
        statsStack.Children.Add(succeededCard);

        var failedCard = new Border { Style = FindStyle("SettingsCard") };
        var failedStack = new VerticalStackLayout { Spacing = 5 };
        failedStack.Children.Add(new Label
        {
            Text = AppResources.MonitoringFailedLabel,
            Style = FindStyle("LabelCaps")
        });
        var errorCountLabel = new Label();
        errorCountLabel.SetBinding(Label.TextProperty, new Binding("ErrorCount"));
        errorCountLabel.Style = FindStyle("SettingsPageTitle");
        errorCountLabel.SetDynamicResource(Label.TextColorProperty, "Error");
        failedStack.Children.Add(errorCountLabel);
        failedCard.Content = failedStack;
        statsStack.Children.Add(failedCard);

        bottomGrid.Children.Add(statsStack);

        var activityCard = new Border
        {
            Style = FindStyle("SettingsCard"),
            Padding = new Thickness(0)
        };
        Grid.SetColumn(activityCard, 1);
        var activityStack = new VerticalStackLayout();

        var activityHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12,
            Padding = new Thickness(18, 16)
        };
        var activityIconChip = new Border { Style = FindStyle("CardIconChip") };
        Grid.SetColumn(activityIconChip, 0);
        activityIconChip.SetDynamicResource(BackgroundColorProperty, "SecondaryContainer");
        var activityIconGlyph = new Label { Text = "\uE8B3", Style = FindStyle("CardIconGlyph") };
        activityIconGlyph.SetDynamicResource(Label.TextColorProperty, "OnSecondaryContainer");
        activityIconChip.Content = activityIconGlyph;
        activityHeader.Children.Add(activityIconChip);

        var activityTitle = new Label
        {
            Text = AppResources.MonitoringRecentActivityTitle,
            Style = FindStyle("SettingsSectionTitle"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(activityTitle, 1);
        activityHeader.Children.Add(activityTitle);
        activityStack.Children.Add(activityHeader);

        ActivityEmptyLabel = new Label
        {
            Text = AppResources.MonitoringNoActivityYet,
            Style = FindStyle("BodyBase"),
            HorizontalTextAlignment = TextAlignment.Center,
            Padding = new Thickness(18, 22)
        };
        activityStack.Children.Add(ActivityEmptyLabel);

        var activityList = new VerticalStackLayout();
        activityList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Activities"));
        BindableLayout.SetItemTemplate(activityList,
            new DataTemplate(new ActivityItemTemplate { root = this }.LoadDataTemplate));
        activityStack.Children.Add(activityList);

        activityCard.Content = activityStack;
        bottomGrid.Children.Add(activityCard);
        contentGrid.Children.Add(bottomGrid);

        scrollView.Content = contentGrid;
        rootGrid.Children.Add(scrollView);

        var busyIndicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsPageBusy"));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPageBusy"));
        busyIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "Primary");
        rootGrid.Children.Add(busyIndicator);

        Content = rootGrid;
    }
}
