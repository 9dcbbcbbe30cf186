/*
 * Builds the license settings page in code as a scrolling, width-capped column holding a header, a
 * note and cards for status, scope, modules, device policy, device binding and import. The labels,
 * rows, cards and buttons stored in fields are filled in by other code, and most of them start
 * hidden or empty. Colors are dynamic resources, so they follow theme changes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class LicenseSettingsPage : SettingsSection
{
    /// <summary>
    /// Phones get tighter padding, 16 at the sides instead of 34.
    /// </summary>
    private void InitializeComponent()
    {
        SetDynamicResource(VisualElement.BackgroundColorProperty, "Background");

        var root = new VerticalStackLayout
        {
            Padding = DeviceInfo.Idiom == DeviceIdiom.Phone
                ? new Thickness(16, 18, 16, 34)
                : new Thickness(34, 28, 34, 44),
            Spacing = 20,
            MaximumWidthRequest = 1060,
        };

        #region header

        var subtitle = new Label
        {
            Text = AppResources.LicPageSubtitle,
            Style = FindStyle("BodyBase"),
        };
        subtitle.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        root.Children.Add(new VerticalStackLayout
        {
            Spacing = 5,
            Children =
            {
                new Label
                {
                    Text = AppResources.LicPageTitle,
                    Style = FindStyle("SettingsPageTitle"),
                },
                subtitle,
            },
        });
        root.Children.Add(new SettingsErrorBanner());

        #endregion

        #region warn-only note

        var noteIcon = new Label
        {
            Text = "\uE88E",
            FontFamily = "MaterialSymbols",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
        };
        noteIcon.SetDynamicResource(Label.TextColorProperty, "Primary");

        var noteText = new Label
        {
            Text = AppResources.LicWarnOnlyNote,
            Style = FindStyle("BodySm"),
        };
        noteText.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        var noteGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        noteGrid.Add(noteIcon, 0);
        noteGrid.Add(noteText, 1);

        var note = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(14, 12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = noteGrid,
        };
        note.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
        note.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
        root.Children.Add(note);

        #endregion

        #region status card

        StatusPillLabel = new Label
        {
            FontFamily = "InterBold",
            FontSize = 13,
        };
        StatusPill = new Border
        {
            Padding = new Thickness(12, 5),
            HorizontalOptions = LayoutOptions.Start,
            Stroke = Brush.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Content = StatusPillLabel,
        };
        StatusPill.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceVariant");

        StatusReasonLabel = new Label { Style = FindStyle("BodySm") };
        StatusReasonLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        ValidFromValue = new Label { Style = FindStyle("BodyCompact") };
        ValidFromValue.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        ValidUntilValue = new Label { Style = FindStyle("BodyCompact") };
        ValidUntilValue.SetDynamicResource(Label.TextColorProperty, "OnSurface");

        ValidityGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 14,
            RowSpacing = 10,
            IsVisible = false,
        };
        ValidityGrid.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = AppResources.LicFieldValidFrom, Style = FindStyle("LabelCaps") },
                ValidFromValue,
            },
        }, 0);
        ValidityGrid.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = AppResources.LicFieldValidUntil, Style = FindStyle("LabelCaps") },
                ValidUntilValue,
            },
        }, 1);

        root.Children.Add(new Border
        {
            Style = FindStyle("SettingsCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    CardHeader("\uF013", "PrimaryContainer", "OnPrimaryContainer", AppResources.LicSecStatus),
                    new BoxView { Style = FindStyle("CardDivider") },
                    StatusPill,
                    StatusReasonLabel,
                    ValidityGrid,
                },
            },
        });

        #endregion

        #region scope card

        ScopeRows = new VerticalStackLayout { Spacing = 9 };
        ScopeCard = new Border
        {
            Style = FindStyle("SettingsCard"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CardHeader("\uE7EE", "SecondaryContainer", "OnSecondaryContainer", AppResources.LicSecScope),
                    new BoxView { Style = FindStyle("CardDivider") },
                    ScopeRows,
                },
            },
        };
        root.Children.Add(ScopeCard);

        #endregion

        #region modules card

        ModulesContainer = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Column,
        };
        ModulesCard = new Border
        {
            Style = FindStyle("SettingsCard"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CardHeader("\uE1A1", "TertiaryContainer", "OnTertiaryContainer", AppResources.LicSecModules),
                    new BoxView { Style = FindStyle("CardDivider") },
                    ModulesContainer,
                },
            },
        };
        root.Children.Add(ModulesCard);

        #endregion

        #region device policy card

        DevicePolicyRows = new VerticalStackLayout { Spacing = 9 };
        DevicePolicyCard = new Border
        {
            Style = FindStyle("SettingsCard"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CardHeader("\uF013", "SecondaryContainer", "OnSecondaryContainer", AppResources.LicSecDevicePolicy),
                    new BoxView { Style = FindStyle("CardDivider") },
                    DevicePolicyRows,
                },
            },
        };
        root.Children.Add(DevicePolicyCard);

        #endregion

        #region device binding card

        BindingStatusLabel = new Label
        {
            FontFamily = "InterBold",
            FontSize = 13,
        };
        BindingRows = new VerticalStackLayout { Spacing = 9 };
        DeviceBindingCard = new Border
        {
            Style = FindStyle("SettingsCard"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CardHeader("\uE157", "PrimaryContainer", "OnPrimaryContainer", AppResources.LicSecDeviceBinding),
                    new BoxView { Style = FindStyle("CardDivider") },
                    BindingStatusLabel,
                    BindingRows,
                },
            },
        };
        root.Children.Add(DeviceBindingCard);

        #endregion

        #region import card

        var hint = new Label
        {
            Text = AppResources.LicImportHint,
            Style = FindStyle("BodySm"),
        };
        hint.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        ImportEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 120,
            FontFamily = "JetBrainsMono",
            FontSize = 12,
            Placeholder = AppResources.LicImportPlaceholder,
        };

        var pickButton = new Button
        {
            Margin = new Thickness(0, 0, 10, 8),
            Style = FindStyle("SecondaryButton"),
            Padding = new Thickness(14, 8),
            Text = AppResources.LicImportPickFile,
        };
        pickButton.Clicked += OnPickFileClicked;

        var applyButton = new Button
        {
            Margin = new Thickness(0, 0, 10, 8),
            Style = FindStyle("PrimaryButton"),
            Padding = new Thickness(14, 8),
            Text = AppResources.LicImportApply,
        };
        applyButton.Clicked += OnApplyClicked;

        RemoveButton = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
            Style = FindStyle("OutlineButton"),
            Padding = new Thickness(14, 8),
            Text = AppResources.LicImportRemove,
            IsVisible = false,
        };
        RemoveButton.SetDynamicResource(Button.TextColorProperty, "Error");
        RemoveButton.SetDynamicResource(Button.BorderColorProperty, "Error");
        RemoveButton.Clicked += OnRemoveClicked;

        ImportMessageLabel = new Label
        {
            Style = FindStyle("BodySm"),
            IsVisible = false,
        };

        root.Children.Add(new Border
        {
            Style = FindStyle("SettingsCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 13,
                Children =
                {
                    CardHeader("\uE73C", "TertiaryContainer", "OnTertiaryContainer", AppResources.LicSecImport),
                    new BoxView { Style = FindStyle("CardDivider") },
                    hint,
                    new Border
                    {
                        Style = FindStyle("SettingsField"),
                        Content = ImportEditor,
                    },
                    new FlexLayout
                    {
                        Wrap = FlexWrap.Wrap,
                        Direction = FlexDirection.Column,
                        JustifyContent = FlexJustify.End,
                        AlignItems = FlexAlignItems.Center,
                        Children = { pickButton, applyButton, RemoveButton },
                    },
                    ImportMessageLabel,
                },
            },
        });

        #endregion

        Content = new ScrollView { Content = root };
    }

    /// <summary>Icon chip + section title row shared by every card on this page.</summary>
    private View CardHeader(string glyph, string chipColorKey, string glyphColorKey, string title)
    {
        var glyphLabel = new Label
        {
            Text = glyph,
            Style = FindStyle("CardIconGlyph"),
        };
        glyphLabel.SetDynamicResource(Label.TextColorProperty, glyphColorKey);

        var chip = new Border
        {
            Style = FindStyle("CardIconChip"),
            Content = glyphLabel,
        };
        chip.SetDynamicResource(VisualElement.BackgroundColorProperty, chipColorKey);

        var titleLabel = new Label
        {
            Text = title,
            Style = FindStyle("SettingsSectionTitle"),
            VerticalOptions = LayoutOptions.Center,
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
        };
        // The chip keeps its natural width, and the title takes the rest.
        grid.Add(chip, 0);
        grid.Add(titleLabel, 1);
        return grid;
    }

    /// <summary>Looks a style up on this view first, then in the application resources.</summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value as Style;
        // A null Application.Current gives null here, and == true counts that as not found.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as Style;
        // A missing key leaves the element with its default style.
        return null;
    }
}
