/*
 * Builds a collapsible card in code; its bindings read ToggleCommand, IsExpanded, progress values
 * and three step lists from BindingContext.
 */
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;

namespace CalneRel.Controls;

public partial class SetupReadinessPanel : ContentView
{
    public SetupReadinessPanel()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        var stepTemplate = CreateStepTemplate();
        Resources.Add("ReadinessStepTemplate", stepTemplate);

        var card = new Border
        {
            Style = FindStyle("Card"),
            Padding = new Thickness(0),
            MaximumWidthRequest = 420,
            HorizontalOptions = LayoutOptions.Fill
        };

        var root = new VerticalStackLayout { Spacing = 0 };

        var header = new Grid
        {
            Padding = new Thickness(16, 12),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        var toggleTap = new TapGestureRecognizer();
        toggleTap.SetBinding(TapGestureRecognizer.CommandProperty, "ToggleCommand");
        header.GestureRecognizers.Add(toggleTap);

        var titleStack = new VerticalStackLayout { Spacing = 2 };

        var titleLabel = new Label
        {
            Text = AppResources.RdyTitle,
            Style = FindStyle("HeadlineMd")
        };
        titleStack.Children.Add(titleLabel);

        var pillLabel = new Label { Style = FindStyle("BodyCompact") };
        pillLabel.SetBinding(Label.TextProperty, "PillText");
        pillLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        titleStack.Children.Add(pillLabel);

        header.Children.Add(titleStack);

        var chevronLabel = new Label
        {
            Text = "\uE5CF",
            FontFamily = "MaterialSymbols",
            FontSize = 22,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(chevronLabel, 1);
        chevronLabel.SetBinding(VisualElement.RotationProperty, "ExpandRotation");
        chevronLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        header.Children.Add(chevronLabel);

        root.Children.Add(header);

        var detailsScroll = new ScrollView { MaximumHeightRequest = 460 };
        detailsScroll.SetBinding(VisualElement.IsVisibleProperty, "IsExpanded");

        var details = new VerticalStackLayout
        {
            Padding = new Thickness(16, 0, 16, 14),
            Spacing = 14
        };

        var checkedLabel = new Label { Style = FindStyle("BodyCompact") };
        checkedLabel.SetBinding(Label.TextProperty, "CheckedText");
        checkedLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        details.Children.Add(checkedLabel);

        // Required group
        var requiredGroup = new VerticalStackLayout { Spacing = 8 };

        var requiredHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };

        var requiredTitle = new Label
        {
            Text = AppResources.RdyGroupRequired,
            Style = FindStyle("LabelCaps")
        };
        requiredTitle.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        requiredHeader.Children.Add(requiredTitle);

        var requiredCount = new Label { Style = FindStyle("LabelCaps") };
        Grid.SetColumn(requiredCount, 1);
        requiredCount.SetBinding(Label.TextProperty, "RequiredCountText");
        requiredCount.SetDynamicResource(Label.TextColorProperty, "Primary");
        requiredHeader.Children.Add(requiredCount);

        requiredGroup.Children.Add(requiredHeader);

        var requiredProgress = new ProgressBar { HeightRequest = 10 };
        requiredProgress.SetBinding(ProgressBar.ProgressProperty, "RequiredProgress");
        requiredProgress.SetDynamicResource(ProgressBar.ProgressColorProperty, "Primary");
        requiredGroup.Children.Add(requiredProgress);

        var tillReadyLabel = new Label
        {
            Text = AppResources.RdyTillReady,
            Style = FindStyle("BodyBase")
        };
        tillReadyLabel.SetDynamicResource(Label.TextColorProperty, "Tertiary");
        tillReadyLabel.SetBinding(VisualElement.IsVisibleProperty, "TillReadyVisible");
        requiredGroup.Children.Add(tillReadyLabel);

        var requiredSteps = new VerticalStackLayout { Spacing = 2 };
        requiredSteps.SetBinding(BindableLayout.ItemsSourceProperty, "RequiredSteps");
        BindableLayout.SetItemTemplate(requiredSteps, stepTemplate);
        requiredGroup.Children.Add(requiredSteps);

        details.Children.Add(requiredGroup);

        details.Children.Add(new BoxView { Style = FindStyle("CardDivider") });

        // Operate group
        var operateGroup = new VerticalStackLayout { Spacing = 8 };

        var operateHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };

        var operateTitle = new Label
        {
            Text = AppResources.RdyGroupOperate,
            Style = FindStyle("LabelCaps")
        };
        operateTitle.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        operateHeader.Children.Add(operateTitle);

        var operateCount = new Label { Style = FindStyle("LabelCaps") };
        Grid.SetColumn(operateCount, 1);
        operateCount.SetBinding(Label.TextProperty, "OperateCountText");
        operateCount.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        operateHeader.Children.Add(operateCount);

        operateGroup.Children.Add(operateHeader);

        var operateProgress = new ProgressBar { HeightRequest = 8 };
        operateProgress.SetBinding(ProgressBar.ProgressProperty, "OperateProgress");
        operateProgress.SetDynamicResource(ProgressBar.ProgressColorProperty, "OnSurfaceVariant");
        operateGroup.Children.Add(operateProgress);

        var operateSteps = new VerticalStackLayout { Spacing = 2 };
        operateSteps.SetBinding(BindableLayout.ItemsSourceProperty, "OperateSteps");
        BindableLayout.SetItemTemplate(operateSteps, stepTemplate);
        operateGroup.Children.Add(operateSteps);

        details.Children.Add(operateGroup);

        details.Children.Add(new BoxView { Style = FindStyle("CardDivider") });

        // Specimen group
        var specimenGroup = new VerticalStackLayout { Spacing = 8 };

        var specimenTitle = new Label
        {
            Text = AppResources.RdyGroupSpecimen,
            Style = FindStyle("LabelCaps")
        };
        specimenTitle.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        specimenGroup.Children.Add(specimenTitle);

        var specimenSteps = new VerticalStackLayout { Spacing = 2 };
        specimenSteps.SetBinding(BindableLayout.ItemsSourceProperty, "SpecimenSteps");
        BindableLayout.SetItemTemplate(specimenSteps, stepTemplate);
        specimenGroup.Children.Add(specimenSteps);

        details.Children.Add(specimenGroup);

        detailsScroll.Content = details;
        root.Children.Add(detailsScroll);

        card.Content = root;
        Content = card;
    }
}
