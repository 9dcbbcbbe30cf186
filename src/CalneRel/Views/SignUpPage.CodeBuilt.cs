/*
 * Builds the sign-up screen entirely in code and binds it to a SignUpViewModel, which drives a
 * multi-step flow. Each field group, the password hint and each submit button shows only while its
 * view-model flag (such as ShowIdentityStep, ShowCodeStep or ShowPasswordStep) is true. The
 * constructor sets the binding context and then calls InitializeComponent, which creates the views
 * and fills the two password fields. The toggle and legal-link handlers then act on those fields
 * and on the view model.
 */
using Microsoft.Maui.Controls.Shapes;
using CalneRel.Resources.Strings;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class SignUpPage : ContentPage
{
    /// <summary>
    /// Both are assigned only inside InitializeComponent, so OnTogglePassword depends on the
    /// constructor having finished building the page.
    /// </summary>
    Entry PasswordEntry = null!;
    Button TogglePwButton = null!;

    public SignUpPage(SignUpViewModel vm)
    {
        BindingContext = vm;
        // Because the context is set first, every binding created here resolves against the view
        // model as soon as its view joins the page.
        InitializeComponent();
    }

    void OnTogglePassword(object? sender, EventArgs e)
    {
        // For example, a masked entry (IsPassword true) becomes false, which shows the text, and
        // the button switches to the shown glyph.
        var on = !PasswordEntry.IsPassword;
        PasswordEntry.IsPassword = on;
        TogglePwButton.Text = on ? App.PwShownGlyph : App.PwHiddenGlyph;
    }

    /// <summary>Kontrat §3: Gizlilik veya Hizmet şartlarına giden ayrı tıklanabilir bağlantılar (H-01 metninden sonra).</summary>
    void OnViewPrivacyClicked(object? sender, TappedEventArgs e)
    {
        var url = CalneRel.Services.LegalAcceptanceService.GetPrivacyUrl();
        // An empty or blank URL does nothing, and the launch is not awaited.
        if (!string.IsNullOrWhiteSpace(url))
            _ = Launcher.OpenAsync(url);
    }

    void OnViewTermsClicked(object? sender, TappedEventArgs e)
    {
        var url = CalneRel.Services.LegalAcceptanceService.GetTermsUrl();
        if (!string.IsNullOrWhiteSpace(url))
            _ = Launcher.OpenAsync(url);
    }

    void OnTogglePrivacy(object? sender, TappedEventArgs e)
    {
        // The toggle only acts while the identity step is showing, which matches the checkbox's
        // IsEnabled binding in LegalRow.
        if (BindingContext is SignUpViewModel { ShowIdentityStep: true } vm)
            vm.PrivacyAccepted = !vm.PrivacyAccepted;
    }

    void OnToggleTerms(object? sender, TappedEventArgs e)
    {
        if (BindingContext is SignUpViewModel { ShowIdentityStep: true } vm)
            vm.TermsAccepted = !vm.TermsAccepted;
    }

    /// <summary>
    /// Views are nested as a logo header, then a card holding the form, inside a fixed-width
    /// column. A star-auto-star grid centres that column vertically inside a scroll view, with
    /// sizes chosen by whether the device is a phone.
    /// </summary>
    void InitializeComponent()
    {
        var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;

        Title = AppResources.InitialSetupTitle;
        this.SetDynamicResource(BackgroundColorProperty, "Background");

        var logo = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(13),
            HeightRequest = 66,
            WidthRequest = 66,
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new Image { Source = ImageSource.FromFile("mimenia_logo.png"), Aspect = Aspect.AspectFit }
        };
        logo.SetDynamicResource(BackgroundColorProperty, "SurfaceContainerHigh");
        logo.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");

        var header = new VerticalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                logo,
                new Label { Text = AppResources.SignUpTitle, Style = StaticStyle("DisplayLg"), FontSize = 26, HorizontalTextAlignment = TextAlignment.Center },
                new Label { Text = AppResources.SignUpIntro, Style = StaticStyle("BodySm"), HorizontalTextAlignment = TextAlignment.Center }
            }
        };

        var emailEntry = FieldEntry(Keyboard.Email, "Email", AppResources.SignUpEmail);
        emailEntry.SetBinding(IsEnabledProperty, new Binding("IdentityFieldsEditable"));
        var emailGroup = FieldGroup("ShowEmailField",
            CapsLabel(AppResources.SignUpEmail),
            new Label { Text = AppResources.SignUpEmailIntro, Style = StaticStyle("BodySm"), FontSize = 11 },
            FieldShell("\uF0D3", emailEntry));

        var fullNameEntry = FieldEntry(Keyboard.Plain, "FullName", AppResources.SignUpFullName);
        fullNameEntry.SetBinding(IsEnabledProperty, new Binding("FieldsEditable"));
        var fullNameGroup = FieldGroup("ShowLocalAccountFields",
            CapsLabel(AppResources.SignUpFullName),
            FieldShell("\uF0D3", fullNameEntry));

        var usernameEntry = FieldEntry(Keyboard.Plain, "Username", AppResources.Username);
        usernameEntry.SetBinding(IsEnabledProperty, new Binding("FieldsEditable"));
        var usernameGroup = FieldGroup("ShowLocalAccountFields",
            CapsLabel(AppResources.Username),
            FieldShell("\uEA67", usernameEntry));

        PasswordEntry = FieldEntry(Keyboard.Plain, "Password", AppResources.Password, isPassword: true);
        TogglePwButton = new Button
        {
            Text = "\uE8F4",
            FontFamily = "MaterialSymbols",
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            WidthRequest = 46,
            Padding = new Thickness(0)
        };
        TogglePwButton.SetDynamicResource(Button.TextColorProperty, "OnSurfaceVariant");
        TogglePwButton.Clicked += OnTogglePassword;
        var passwordGroup = FieldGroup("ShowPasswordStep",
            CapsLabel(AppResources.Password),
            FieldShell("\uE73C", PasswordEntry, TogglePwButton));

        var confirmEntry = FieldEntry(Keyboard.Plain, "ConfirmPassword", AppResources.SignUpConfirm, isPassword: true);
        var confirmGroup = FieldGroup("ShowPasswordStep",
            CapsLabel(AppResources.SignUpConfirm),
            FieldShell("\uE73C", confirmEntry));

        var otpEntry = FieldEntry(Keyboard.Numeric, "Otp", AppResources.SignUpOtpLabel);
        otpEntry.MaxLength = 8;
        var resendButton = new Button { Style = StaticStyle("OutlineButton"), BorderWidth = 0, HeightRequest = 40 };
        resendButton.SetBinding(Button.TextProperty, new Binding("ResendLabel"));
        resendButton.SetBinding(Button.CommandProperty, new Binding("ResendCommand"));
        resendButton.SetValue(AutomationProperties.NameProperty, AppResources.SignUpResendCode);
        var codeGroup = FieldGroup("ShowCodeStep",
            CapsLabel(AppResources.SignUpOtpLabel),
            FieldShell("\uF013", otpEntry),
            resendButton);

        var policyHint = new Label { Text = AppResources.PasswordPolicyHint, Style = StaticStyle("BodySm"), FontSize = 11 };
        policyHint.SetBinding(IsVisibleProperty, new Binding("ShowPasswordStep"));

        var divider = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 2) };
        divider.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");

        var legalVersion = new Label { Style = StaticStyle("BodySm"), FontSize = 11 };
        legalVersion.SetBinding(Label.TextProperty, new Binding("LegalVersionText"));
        legalVersion.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        var busyIndicator = new ActivityIndicator { HeightRequest = 26 };
        busyIndicator.SetBinding(IsVisibleProperty, new Binding("IsBusy"));
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
        busyIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "Primary");

        var statusLabel = new Label { Style = StaticStyle("ErrorLabel"), FontSize = 13, HorizontalTextAlignment = TextAlignment.Center };
        statusLabel.SetBinding(Label.TextProperty, new Binding("StatusMessage"));
        statusLabel.SetBinding(IsVisibleProperty, new Binding("HasStatus"));

        var form = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                emailGroup,
                fullNameGroup,
                usernameGroup,
                passwordGroup,
                confirmGroup,
                codeGroup,
                policyHint,
                divider,
                legalVersion,
                LegalRow("TermsAccepted", AppResources.LegalAcceptTerms, OnToggleTerms, OnViewTermsClicked),
                LegalRow("PrivacyAccepted", AppResources.LegalAcceptPrivacy, OnTogglePrivacy, OnViewPrivacyClicked),
                PrimaryButton("SubmitIdentityCommand", "ShowIdentityStep"),
                PrimaryButton("SubmitCodeCommand", "ShowCodeStep"),
                PrimaryButton("SubmitPasswordCommand", "ShowPasswordStep"),
                busyIndicator,
                statusLabel
            }
        };

        var card = new Border
        {
            StrokeThickness = 1,
            Padding = isPhone ? new Thickness(20, 22) : new Thickness(26, 26),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = form
        };
        card.SetDynamicResource(BackgroundColorProperty, "SurfaceContainerLow");
        card.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");

        var column = new VerticalStackLayout
        {
            Spacing = 20,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = isPhone ? 350 : 440,
            Children = { header, card }
        };

        var centered = new Grid
        {
            Padding = isPhone ? new Thickness(20, 28) : new Thickness(24, 36),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star))
        };
        centered.Add(column, 0, 1);

        Content = new Grid { Children = { new ScrollView { Content = centered } } };
    }

    /// <summary>
    /// A missing key or a resource that is not a Style throws here while the page is being built.
    /// </summary>
    static Style StaticStyle(string key) => (Style)Application.Current!.Resources[key];

    static Label CapsLabel(string text) => new Label { Text = text, Style = StaticStyle("LabelCaps") };

    /// <summary>
    /// Children are added in argument order, and the whole group is shown or hidden by the named
    /// boolean path.
    /// </summary>
    static VerticalStackLayout FieldGroup(string visibleWhen, params View[] children)
    {
        var group = new VerticalStackLayout { Spacing = 7 };
        group.SetBinding(IsVisibleProperty, new Binding(visibleWhen));
        foreach (var child in children)
            group.Children.Add(child);
        return group;
    }

    static Entry FieldEntry(Keyboard keyboard, string textPath, string automationName, bool isPassword = false)
    {
        var entry = new Entry { IsPassword = isPassword, Keyboard = keyboard, Style = StaticStyle("FieldEntry") };
        // The binding is two-way, so typed text flows back into the view-model property named by
        // textPath.
        entry.SetBinding(Entry.TextProperty, new Binding(textPath, BindingMode.TwoWay));
        entry.SetValue(AutomationProperties.NameProperty, automationName);
        return entry;
    }

    static Border FieldShell(string glyph, Entry entry, View? trailing = null)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star))
        };
        // The third column exists only when a trailing view is passed, such as the password
        // visibility button.
        if (trailing != null)
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var icon = new Label
        {
            Text = glyph,
            FontFamily = "MaterialSymbols",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(14, 0, 4, 0)
        };
        icon.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        row.Add(icon, 0);
        row.Add(entry, 1);
        if (trailing != null)
            row.Add(trailing, 2);

        return new Border { Style = StaticStyle("FieldShell"), Content = row };
    }

    /// <summary>
    /// Checking the box updates acceptedPath directly. Tapping the text goes through onToggle, and
    /// tapping the read label goes through onRead.
    /// </summary>
    static Grid LegalRow(string acceptedPath, string text, EventHandler<TappedEventArgs> onToggle, EventHandler<TappedEventArgs> onRead)
    {
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center };
        check.SetBinding(CheckBox.IsCheckedProperty, new Binding(acceptedPath, BindingMode.TwoWay));
        check.SetBinding(IsEnabledProperty, new Binding("ShowIdentityStep"));

        var textLabel = new Label { Text = text, Style = StaticStyle("BodySm"), VerticalOptions = LayoutOptions.Center };
        var toggleTap = new TapGestureRecognizer();
        toggleTap.Tapped += onToggle;
        textLabel.GestureRecognizers.Add(toggleTap);

        var readLabel = new Label
        {
            Text = AppResources.LegalReadBtn,
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(6, 2),
            TextDecorations = TextDecorations.Underline
        };
        readLabel.SetDynamicResource(Label.TextColorProperty, "Primary");
        var readTap = new TapGestureRecognizer();
        readTap.Tapped += onRead;
        readLabel.GestureRecognizers.Add(readTap);

        var row = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        row.Add(check, 0);
        row.Add(textLabel, 1);
        row.Add(readLabel, 2);
        return row;
    }

    /// <summary>
    /// All three submit buttons share the PrimaryActionLabel text. The visibleWhen flag decides
    /// which one, with its own command, is shown.
    /// </summary>
    static Button PrimaryButton(string commandPath, string visibleWhen)
    {
        var button = new Button { Style = StaticStyle("PrimaryButton"), HeightRequest = 48, Margin = new Thickness(0, 2, 0, 0) };
        button.SetBinding(Button.TextProperty, new Binding("PrimaryActionLabel"));
        button.SetBinding(Button.CommandProperty, new Binding(commandPath));
        button.SetBinding(IsVisibleProperty, new Binding(visibleWhen));
        return button;
    }
}
