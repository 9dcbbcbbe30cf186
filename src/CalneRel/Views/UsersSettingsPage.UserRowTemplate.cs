/*
 * Builds in code the view for one user row in the users settings list; every shown value and color
 * comes from bindings on the row's binding context or from theme resources. CreateUserRow puts two
 * alternative layouts into one grid, a five-column wide row and a two-row phone card, and makes
 * one of them visible by the device idiom. Both layouts are assembled from the same small factory
 * methods, and each call returns a new element because a view can have only one parent. Styles are
 * resolved by FindStyle, which checks the page's resources before the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class UsersSettingsPage
{
    private Grid CreateUserRow()
    {
        // The idiom is read once while the row is built, and nothing in this code changes the two
        // visibility flags afterwards.
        bool isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;

        var root = new Grid();
        // Both layouts are created and bound, and the hidden one takes no space in the grid.
        root.Children.Add(CreateWideUserRow(!isPhone));
        root.Children.Add(CreatePhoneUserCard(isPhone));

        // The separator is added last and aligned to End in the single-cell grid, so it overlays
        // the bottom edge of whichever layout is visible rather than taking a row of its own.
        var separator = new BoxView
        {
            HeightRequest = 1,
            VerticalOptions = LayoutOptions.End,
        };
        separator.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");
        // Opacity is applied on top of the resource color, so the line stays faint whatever
        // OutlineVariant resolves to.
        separator.Opacity = 0.5;
        root.Children.Add(separator);

        return root;
    }

    /// <summary>
    /// The fixed columns take 48 and 96, and the star columns split the rest 3 : 2 : 2.2. For
    /// example, a row 944 wide minus 32 padding, 48 spacing and 144 fixed leaves 720, which gives
    /// 300, 200 and 220.
    /// </summary>
    private Grid CreateWideUserRow(bool visible)
    {
        var grid = new Grid
        {
            IsVisible = visible,
            Padding = new Thickness(16, 12),
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(48)),
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(96)),
            },
        };

        // The 38-wide avatar sits at the start of its 48-wide column, leaving the spare 10 on its
        // right.
        var avatar = CreateAvatar(38, 13);
        avatar.HorizontalOptions = LayoutOptions.Start;
        grid.Add(avatar, 0);

        grid.Add(CreateIdentity(), 1);

        var roleHolder = new HorizontalStackLayout { VerticalOptions = LayoutOptions.Center };
        roleHolder.Children.Add(CreateRoleBadge());
        grid.Add(roleHolder, 2);

        var statusColumn = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
        };
        statusColumn.Children.Add(CreateStatus());
        statusColumn.Children.Add(CreateLastLogin());
        grid.Add(statusColumn, 3);

        var actions = new HorizontalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
        };
        // Tooltips are set only here; the phone card's buttons get none.
        var resetButton = CreateResetButton();
        ToolTipProperties.SetText(resetButton, AppResources.UsersResetPasswordTooltip);
        actions.Children.Add(resetButton);
        var deleteButton = CreateDeleteButton();
        ToolTipProperties.SetText(deleteButton, AppResources.UsersDeleteUserTooltip);
        actions.Children.Add(deleteButton);
        grid.Add(actions, 4);

        return grid;
    }

    /// <summary>
    /// Row 0 holds the avatar, the identity and the action buttons. The Auto columns fit their
    /// content and the Star column gives the identity the remaining width. Row 1 carries the
    /// details across all three columns.
    /// </summary>
    private Grid CreatePhoneUserCard(bool visible)
    {
        var grid = new Grid
        {
            IsVisible = visible,
            Padding = new Thickness(14, 12),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            RowSpacing = 9,
        };

        grid.Add(CreateAvatar(40, 14), 0, 0);
        grid.Add(CreateIdentity(), 1, 0);

        var actions = new HorizontalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
        };
        actions.Children.Add(CreateResetButton());
        actions.Children.Add(CreateDeleteButton());
        grid.Add(actions, 2, 0);

        // Wrapping lets the badge, status and last login flow onto extra lines on narrow screens.
        // The bottom margins of 6 space the wrapped lines, and the right margins separate items on
        // one line.
        var details = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
        };

        var roleBadge = CreateRoleBadge();
        roleBadge.Margin = new Thickness(0, 0, 8, 6);
        details.Children.Add(roleBadge);

        var status = CreateStatus();
        status.Margin = new Thickness(0, 0, 12, 6);
        // The next line takes Children[1] to be the status text label, which relies on
        // CreateStatus adding the dot first and the label second.
        status.VerticalOptions = LayoutOptions.Center;
        ((View)status.Children[1]).VerticalOptions = LayoutOptions.Center;
        details.Children.Add(status);

        var lastLogin = CreateLastLogin();
        lastLogin.VerticalOptions = LayoutOptions.Center;
        lastLogin.Margin = new Thickness(0, 0, 0, 6);
        details.Children.Add(lastLogin);

        grid.Add(details, 0, 1);
        // Without the span, the details would be limited to the avatar's Auto column.
        Grid.SetColumnSpan(details, 3);

        return grid;
    }

    /// <summary>
    /// A corner radius of half the size makes the border a circle; for example, size 40 gives
    /// radius 20. The label shows the bound Initials centred inside it.
    /// </summary>
    private static Border CreateAvatar(double size, double fontSize)
    {
        var initials = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = fontSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        initials.SetBinding(Label.TextProperty, "Initials");
        initials.SetDynamicResource(Label.TextColorProperty, "OnPrimaryContainer");

        var avatar = new Border
        {
            WidthRequest = size,
            HeightRequest = size,
            Stroke = Brush.Transparent,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(size / 2) },
            Content = initials,
        };
        avatar.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryContainer");
        return avatar;
    }

    /// <summary>
    /// Three stacked labels show DisplayName, UserName and IdText, each with its own style key.
    /// </summary>
    private VerticalStackLayout CreateIdentity()
    {
        var identity = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
        };

        var displayName = new Label { Style = FindStyle("TitleMd") };
        displayName.SetBinding(Label.TextProperty, "DisplayName");
        displayName.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        identity.Children.Add(displayName);

        var userName = new Label { Style = FindStyle("BodySm") };
        userName.SetBinding(Label.TextProperty, "UserName");
        userName.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        identity.Children.Add(userName);

        var idText = new Label { Style = FindStyle("AuditCode") };
        idText.SetBinding(Label.TextProperty, "IdText");
        idText.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        identity.Children.Add(idText);

        return identity;
    }

    private Border CreateRoleBadge()
    {
        var role = new Label
        {
            Style = FindStyle("BodySm"),
            FontAttributes = FontAttributes.Bold,
        };
        // Both the text and the text color are bound, so each row's item picks its badge color
        // through RoleBadgeTextColor, while the background and stroke follow the theme.
        role.SetBinding(Label.TextProperty, "Role");
        role.SetBinding(Label.TextColorProperty, "RoleBadgeTextColor");

        var badge = new Border
        {
            Padding = new Thickness(9, 3),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Content = role,
        };
        badge.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
        badge.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
        return badge;
    }

    private HorizontalStackLayout CreateStatus()
    {
        var status = new HorizontalStackLayout { Spacing = 6 };

        var dot = new BoxView
        {
            WidthRequest = 8,
            HeightRequest = 8,
            CornerRadius = new CornerRadius(4),
            VerticalOptions = LayoutOptions.Center,
        };
        // The dot color comes from the item; a corner radius of 4 on an 8 by 8 box draws a circle.
        dot.SetBinding(BoxView.ColorProperty, "StatusDotColor");
        status.Children.Add(dot);

        var statusText = new Label { Style = FindStyle("BodySm") };
        statusText.SetBinding(Label.TextProperty, "StatusText");
        statusText.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        status.Children.Add(statusText);

        return status;
    }

    private Label CreateLastLogin()
    {
        var lastLogin = new Label { Style = FindStyle("AuditCode") };
        lastLogin.SetBinding(Label.TextProperty, "LastLoginMono");
        lastLogin.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        return lastLogin;
    }

    private Button CreateResetButton()
    {
        var button = new Button
        {
            Text = "\uE73C",
            FontFamily = "MaterialSymbols",
            Style = FindStyle("IconButton"),
            FontSize = 18,
        };
        // The path "." binds the parameter to the binding context itself, so the row's item
        // travels with the button into the Clicked handler.
        button.SetBinding(Button.CommandParameterProperty, ".");
        button.Clicked += OnResetClicked;
        return button;
    }

    private Button CreateDeleteButton()
    {
        var button = new Button
        {
            Text = "\uE872",
            FontFamily = "MaterialSymbols",
            Style = FindStyle("IconButton"),
            FontSize = 18,
        };
        button.SetDynamicResource(Button.TextColorProperty, "Error");
        // Items whose CanDelete is false show no delete button, and in the stacks the hidden
        // button takes no space.
        button.SetBinding(VisualElement.IsVisibleProperty, "CanDelete");
        button.SetBinding(Button.CommandParameterProperty, ".");
        button.Clicked += OnDeleteClicked;
        return button;
    }

    /// <summary>
    /// A key in the page's resources takes precedence over one in the application's. If the key is
    /// in neither, the application indexer throws, and a non-Style value fails the cast.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local))
            return (Style)local;
        return (Style)Application.Current.Resources[key];
    }
}
