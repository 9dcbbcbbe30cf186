/*
 * Builds the whole shell in code: a base style whose colors are dynamic resource keys, a flyout
 * header and footer, hidden routed pages and the visible flyout sections. The user menu's
 * visibility, commands and user texts come from bindings on the binding context. Icons and labels
 * over each menu button are input-transparent, so taps reach the button beneath.
 */
#pragma warning disable CS0105

using System.Diagnostics.CodeAnalysis;
using CalneRel.Views;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;
using Shapes = Microsoft.Maui.Controls.Shapes;
using DynamicResource = Microsoft.Maui.Controls.Internals.DynamicResource;

namespace CalneRel
{
    public partial class AppShell : Shell
    {
        // ── Named elements ───────────────────────────────────────────────────
        private Label AppVersionLabel;
        /// <summary>
        /// Public so other members can reach the settings row, the user menu panel, its anchor
        /// button and chevron.
        /// </summary>
        public Border FooterSettingsItem;
        public Border UserMenuPanel;
        public Button AccountSecurityMenuButton;
        public Button UserMenuAnchorButton;
        public Label UserMenuChevron;

        /// <summary>
        /// Hidden pages are kept out of the flyout list with the flyout disabled, so they are
        /// reached only by route.
        /// </summary>
        private ShellContent LoadingShell;
        private ShellContent WelcomeShell;
        private ShellContent LoginShell;
        private ShellContent OnboardingShell;
        private ShellContent SignUpShell;
        private ShellContent ForgotPasswordShell;
        private ShellContent AtkInspectorShell;
        private ShellContent AtkAuditSessionShell;
        private ShellContent DashboardShell;
        private ShellContent ReadinessGuideShell;
        public ShellContent SalesShell;
        private ShellContent ProductsShell;
        private ShellContent TransactionsShell;
        private ShellContent ReportsShell;
        private ShellContent FiscalLedgerShell;
        private ShellContent SettingsShellContent;

        /// <summary>
        /// Nullable analysis treats each listed field as set once this method returns, so it must
        /// run before they are read.
        /// </summary>
        [MemberNotNull(
            nameof(AppVersionLabel), nameof(LoadingShell), nameof(WelcomeShell), nameof(LoginShell),
            nameof(OnboardingShell), nameof(SignUpShell), nameof(ForgotPasswordShell), nameof(AtkInspectorShell),
            nameof(AtkAuditSessionShell), nameof(DashboardShell), nameof(ReadinessGuideShell), nameof(SalesShell),
            nameof(ProductsShell), nameof(TransactionsShell), nameof(ReportsShell), nameof(FiscalLedgerShell),
            nameof(SettingsShellContent), nameof(FooterSettingsItem), nameof(UserMenuPanel),
            nameof(AccountSecurityMenuButton), nameof(UserMenuAnchorButton), nameof(UserMenuChevron))]
        private void InitializeComponent()
        {
            // ── Styles ───────────────────────────────────────────────────────
            static Setter DynamicSetter(BindableProperty property, string key)
                => new Setter { Property = property, Value = new DynamicResource(key) };

            var baseStyle = new Style(typeof(Element));
            baseStyle.Setters.Add(DynamicSetter(Shell.BackgroundColorProperty, "SurfaceContainerLow"));
            baseStyle.Setters.Add(DynamicSetter(Shell.ForegroundColorProperty, "OnSurface"));
            baseStyle.Setters.Add(DynamicSetter(Shell.TitleColorProperty, "OnSurface"));
            baseStyle.Setters.Add(DynamicSetter(Shell.DisabledColorProperty, "Outline"));
            baseStyle.Setters.Add(DynamicSetter(Shell.UnselectedColorProperty, "OnSurfaceVariant"));
            baseStyle.Setters.Add(DynamicSetter(Shell.TabBarBackgroundColorProperty, "SurfaceContainerLowest"));
            baseStyle.Setters.Add(DynamicSetter(Shell.TabBarForegroundColorProperty, "Primary"));
            baseStyle.Setters.Add(DynamicSetter(Shell.TabBarUnselectedColorProperty, "OnSurfaceVariant"));
            baseStyle.Setters.Add(DynamicSetter(Shell.TabBarTitleColorProperty, "Primary"));

            var resources = new ResourceDictionary();
            resources.Add("BaseStyle", baseStyle);
            resources.Add(new Style(typeof(TabBar)) { BasedOn = baseStyle });
            resources.Add(new Style(typeof(FlyoutItem)) { BasedOn = baseStyle });
            Resources = resources;

            Title = AppResources.AppTitle;
            FlyoutBehavior = FlyoutBehavior.Flyout;
            SetDynamicResource(Shell.FlyoutBackgroundColorProperty, "SidebarBg");
            FlyoutWidth = 252;

            // ── Flyout header ────────────────────────────────────────────────
            var flyoutHeader = new Grid
            {
                Padding = new Thickness(14, 16, 14, 14),
                RowSpacing = 12,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
            };
            flyoutHeader.SetDynamicResource(VisualElement.BackgroundColorProperty, "SidebarBg");

            var brandCard = new Border
            {
                Padding = new Thickness(11),
                StrokeThickness = 1,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(14) },
            };
            brandCard.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
            brandCard.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");

            var brandGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8,
            };

            var logoFrame = new Border
            {
                WidthRequest = 52,
                HeightRequest = 52,
                Padding = new Thickness(2),
                StrokeThickness = 1,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(14) },
                Content = new Image
                {
                    Source = ImageSource.FromFile("mimenia_logo.png"),
                    Aspect = Aspect.AspectFit,
                },
            };
            logoFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
            logoFrame.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
            brandGrid.Add(logoFrame, 0);

            var appTitleLabel = new Label
            {
                Text = AppResources.AppTitle,
                FontFamily = "HankenGroteskBold",
                FontSize = 16,
            };
            appTitleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");

            AppVersionLabel = new Label
            {
                FontFamily = "InterMedium",
                FontSize = 10.5,
            };
            AppVersionLabel.SetDynamicResource(Label.TextColorProperty, "SidebarMuted");

            var titleStack = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 1,
                Children = { appTitleLabel, AppVersionLabel },
            };
            brandGrid.Add(titleStack, 1);

            var badgeIcon = new Label
            {
                Text = "\uE8E8",
                FontFamily = "MaterialSymbols",
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center,
            };
            badgeIcon.SetDynamicResource(Label.TextColorProperty, "Tertiary");

            var badgeText = new Label
            {
                Text = "TELRADOR",
                FontFamily = "InterBold",
                FontSize = 9,
                CharacterSpacing = 1,
                VerticalOptions = LayoutOptions.Center,
            };
            badgeText.SetDynamicResource(Label.TextColorProperty, "Tertiary");

            var badge = new Border
            {
                Padding = new Thickness(7, 4),
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
                Content = new HorizontalStackLayout
                {
                    Spacing = 4,
                    Children = { badgeIcon, badgeText },
                },
            };
            badge.SetDynamicResource(VisualElement.BackgroundColorProperty, "TertiaryContainer");
            brandGrid.Add(badge, 2);

            brandCard.Content = brandGrid;
            flyoutHeader.Add(brandCard, 0, 0);

            var sectionRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8,
                Margin = new Thickness(3, 0),
            };

            var sectionMarker = new BoxView
            {
                WidthRequest = 18,
                HeightRequest = 2,
                CornerRadius = new CornerRadius(1),
                VerticalOptions = LayoutOptions.Center,
            };
            sectionMarker.SetDynamicResource(BoxView.ColorProperty, "Primary");
            sectionRow.Add(sectionMarker, 0);

            var sectionLabel = new Label
            {
                Text = AppResources.FiscalOperations,
                FontFamily = "InterBold",
                FontSize = 9,
                CharacterSpacing = 1.6,
                VerticalOptions = LayoutOptions.Center,
            };
            sectionLabel.SetDynamicResource(Label.TextColorProperty, "SidebarMuted");
            sectionRow.Add(sectionLabel, 1);

            flyoutHeader.Add(sectionRow, 0, 1);

            var newTransactionButton = new Button
            {
                Text = AppResources.NewTransaction,
                FontFamily = "InterBold",
                FontSize = 13,
                CornerRadius = 10,
                HeightRequest = 42,
                Padding = new Thickness(12, 0),
            };
            newTransactionButton.Clicked += OnNewTransactionClicked;
            newTransactionButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
            newTransactionButton.SetDynamicResource(Button.TextColorProperty, "OnPrimary");
            flyoutHeader.Add(newTransactionButton, 0, 2);

            FlyoutHeader = flyoutHeader;

            ItemTemplate = CreateFlyoutItemTemplate();

            // ── Flyout footer ────────────────────────────────────────────────
            var flyoutFooter = new Grid
            {
                Padding = new Thickness(12, 6, 12, 14),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 8,
            };
            flyoutFooter.SetDynamicResource(VisualElement.BackgroundColorProperty, "SidebarBg");

            var footerDivider = new BoxView
            {
                HeightRequest = 1,
                Opacity = 0.55,
                Margin = new Thickness(2, 0, 2, 2),
            };
            footerDivider.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");
            flyoutFooter.Add(footerDivider, 0, 0);

            FooterSettingsItem = new Border
            {
                HeightRequest = 44,
                Padding = new Thickness(0),
                BackgroundColor = Colors.Transparent,
                StrokeThickness = 0,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
            };
            var settingsTap = new TapGestureRecognizer();
            settingsTap.Tapped += OnSettingsTapped;
            FooterSettingsItem.GestureRecognizers.Add(settingsTap);

            var normalState = new VisualState { Name = "Normal" };
            normalState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            var pointerOverState = new VisualState { Name = "PointerOver" };
            pointerOverState.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "SurfaceContainer"));
            var pressedState = new VisualState { Name = "Pressed" };
            pressedState.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh"));
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(normalState);
            commonStates.States.Add(pointerOverState);
            commonStates.States.Add(pressedState);
            VisualStateManager.SetVisualStateGroups(FooterSettingsItem, new VisualStateGroupList { commonStates });

            var settingsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 9,
            };

            var settingsIcon = new Label
            {
                Text = "\uE8B8",
                FontFamily = "MaterialSymbols",
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            settingsIcon.SetDynamicResource(Label.TextColorProperty, "SidebarMuted");

            var settingsIconFrame = new Border
            {
                WidthRequest = 30,
                HeightRequest = 30,
                Padding = new Thickness(5),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                StrokeThickness = 0.6,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(9) },
                Content = settingsIcon,
            };
            settingsIconFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
            settingsIconFrame.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
            settingsGrid.Add(settingsIconFrame, 0);

            var settingsLabel = new Label
            {
                Text = AppResources.NavSettings,
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "InterMedium",
                FontSize = 13.25,
            };
            settingsLabel.SetDynamicResource(Label.TextColorProperty, "SidebarText");
            settingsGrid.Add(settingsLabel, 1);

            FooterSettingsItem.Content = settingsGrid;
            flyoutFooter.Add(FooterSettingsItem, 0, 1);

            // ── User menu ────────────────────────────────────────────────────
            UserMenuPanel = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 0, 2),
                ZIndex = 10,
            };
            UserMenuPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsUserMenuOpen"));
            UserMenuPanel.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
            UserMenuPanel.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");

            var userMenuGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(new GridLength(44)),
                    new RowDefinition(new GridLength(54)),
                    new RowDefinition(new GridLength(1)),
                    new RowDefinition(new GridLength(44))),
                RowSpacing = 2,
            };

            AccountSecurityMenuButton = new Button
            {
                AutomationId = "UserMenuAccountSecurity",
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0),
                CornerRadius = 9,
            };
            AccountSecurityMenuButton.Clicked += OnAccountSecurityMenuClicked;
            SemanticProperties.SetDescription(AccountSecurityMenuButton, AppResources.SettingsNavAccountSecurity);
            userMenuGrid.Add(AccountSecurityMenuButton, 0, 0);

            var accountSecurityIcon = new Label
            {
                Text = "\uE853",
                FontFamily = "MaterialSymbols",
                FontSize = 18,
                Margin = new Thickness(13, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            };
            accountSecurityIcon.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            userMenuGrid.Add(accountSecurityIcon, 0, 0);

            var accountSecurityLabel = new Label
            {
                Text = AppResources.SettingsNavAccountSecurity,
                FontFamily = "InterMedium",
                FontSize = 12.5,
                Margin = new Thickness(42, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                InputTransparent = true,
            };
            accountSecurityLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
            userMenuGrid.Add(accountSecurityLabel, 0, 0);

            var atkAuditButton = new Button
            {
                AutomationId = "UserMenuAtkAuditAccess",
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0),
                CornerRadius = 9,
            };
            atkAuditButton.SetBinding(Button.CommandProperty, new Binding("SwitchToAtkAuditCommand"));
            SemanticProperties.SetDescription(atkAuditButton, AppResources.AtkOfficialAccessSwitch);
            userMenuGrid.Add(atkAuditButton, 0, 1);

            var atkAuditIcon = new Label
            {
                Text = "\uE8E8",
                FontFamily = "MaterialSymbols",
                FontSize = 18,
                Margin = new Thickness(13, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            };
            atkAuditIcon.SetDynamicResource(Label.TextColorProperty, "Primary");
            userMenuGrid.Add(atkAuditIcon, 0, 1);

            var atkAuditLabel = new Label
            {
                Text = AppResources.AtkOfficialAccessSwitch,
                FontFamily = "InterMedium",
                FontSize = 11.5,
                Margin = new Thickness(42, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 2,
                InputTransparent = true,
            };
            atkAuditLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
            userMenuGrid.Add(atkAuditLabel, 0, 1);

            var userMenuDivider = new BoxView
            {
                HeightRequest = 1,
                Margin = new Thickness(9, 0),
                Opacity = 0.7,
            };
            userMenuDivider.SetDynamicResource(BoxView.ColorProperty, "OutlineVariant");
            userMenuGrid.Add(userMenuDivider, 0, 2);

            var logoutButton = new Button
            {
                AutomationId = "UserMenuLogout",
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0),
                CornerRadius = 9,
            };
            logoutButton.SetBinding(Button.CommandProperty, new Binding("LogoutCommand"));
            SemanticProperties.SetDescription(logoutButton, AppResources.Logout);
            userMenuGrid.Add(logoutButton, 0, 3);

            var logoutIcon = new Label
            {
                Text = "\uE9BA",
                FontFamily = "MaterialSymbols",
                FontSize = 18,
                Margin = new Thickness(13, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            };
            logoutIcon.SetDynamicResource(Label.TextColorProperty, "Error");
            userMenuGrid.Add(logoutIcon, 0, 3);

            var logoutLabel = new Label
            {
                Text = AppResources.Logout,
                FontFamily = "InterMedium",
                FontSize = 12.5,
                Margin = new Thickness(42, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                InputTransparent = true,
            };
            logoutLabel.SetDynamicResource(Label.TextColorProperty, "Error");
            userMenuGrid.Add(logoutLabel, 0, 3);

            UserMenuPanel.Content = userMenuGrid;
            flyoutFooter.Add(UserMenuPanel, 0, 2);

            // ── User card ────────────────────────────────────────────────────
            var userCard = new Grid { HeightRequest = 54 };

            UserMenuAnchorButton = new Button
            {
                AutomationId = "UserMenuAnchor",
                BorderWidth = 1,
                CornerRadius = 12,
                Padding = new Thickness(0),
            };
            UserMenuAnchorButton.Clicked += OnUserMenuAnchorClicked;
            UserMenuAnchorButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("CurrentUserDisplayName"));
            UserMenuAnchorButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
            UserMenuAnchorButton.SetDynamicResource(Button.BorderColorProperty, "OutlineVariant");
            userCard.Add(UserMenuAnchorButton);

            var userCardGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 9,
                Padding = new Thickness(9, 0),
                InputTransparent = true,
            };

            var userInitialLabel = new Label
            {
                FontFamily = "InterBold",
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            userInitialLabel.SetBinding(Label.TextProperty, new Binding("CurrentUserInitial"));
            userInitialLabel.SetDynamicResource(Label.TextColorProperty, "Primary");

            var userAvatar = new Border
            {
                WidthRequest = 34,
                HeightRequest = 34,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
                VerticalOptions = LayoutOptions.Center,
                Content = userInitialLabel,
            };
            userAvatar.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimarySoft");
            userCardGrid.Add(userAvatar, 0);

            var userNameLabel = new Label
            {
                FontFamily = "InterBold",
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            };
            userNameLabel.SetBinding(Label.TextProperty, new Binding("CurrentUserDisplayName"));
            userNameLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");

            var userRoleLabel = new Label
            {
                FontFamily = "Inter",
                FontSize = 10,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            };
            userRoleLabel.SetBinding(Label.TextProperty, new Binding("CurrentUserRole"));
            userRoleLabel.SetDynamicResource(Label.TextColorProperty, "SidebarMuted");

            var userTextStack = new VerticalStackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children = { userNameLabel, userRoleLabel },
            };
            userCardGrid.Add(userTextStack, 1);

            UserMenuChevron = new Label
            {
                Text = "\uE5CE",
                FontFamily = "MaterialSymbols",
                FontSize = 20,
                VerticalOptions = LayoutOptions.Center,
            };
            UserMenuChevron.SetDynamicResource(Label.TextColorProperty, "SidebarMuted");
            userCardGrid.Add(UserMenuChevron, 2);

            userCard.Add(userCardGrid);
            flyoutFooter.Add(userCard, 0, 3);

            FlyoutFooter = flyoutFooter;

            // ── Hidden pages ─────────────────────────────────────────────────
            ShellContent AddHiddenShellContent(string title, Type pageType, string route)
            {
                var content = new ShellContent
                {
                    Title = title,
                    ContentTemplate = new DataTemplate(pageType),
                    Route = route,
                    FlyoutItemIsVisible = false,
                };
                Shell.SetFlyoutBehavior(content, FlyoutBehavior.Disabled);
                Items.Add(content);
                return content;
            }

            LoadingShell = AddHiddenShellContent("Loading", typeof(LoadingPage), "LoadingPage");
            WelcomeShell = AddHiddenShellContent("Welcome", typeof(WelcomePage), "WelcomePage");
            LoginShell = AddHiddenShellContent("Login", typeof(LoginPage), "LoginPage");
            OnboardingShell = AddHiddenShellContent("Onboarding", typeof(OnboardingPage), "OnboardingPage");
            SignUpShell = AddHiddenShellContent("Sign up", typeof(SignUpPage), "SignUpPage");
            ForgotPasswordShell = AddHiddenShellContent("Recover password", typeof(ForgotPasswordPage), "ForgotPasswordPage");
            AtkInspectorShell = AddHiddenShellContent("ATK", typeof(AtkInspectorAccessPage), "AtkInspectorAccessPage");
            AtkAuditSessionShell = AddHiddenShellContent("ATK", typeof(AuditorDashboard), "AtkAuditSession");
            AddHiddenShellContent("Database recovery", typeof(DatabaseUnavailablePage), "DatabaseUnavailablePage");
            AddHiddenShellContent("Restore backup", typeof(StartupRecoveryPage), "StartupRecoveryPage");

            // ── Flyout items ─────────────────────────────────────────────────
            static FlyoutItem CreateFlyoutItem(string title, string glyph)
            {
                var icon = new FontImageSource { FontFamily = "MaterialSymbols", Glyph = glyph };
                icon.SetDynamicResource(FontImageSource.ColorProperty, "SidebarMuted");
                return new FlyoutItem { Title = title, Icon = icon };
            }

            var dashboardItem = CreateFlyoutItem(AppResources.NavDashboard, "\uE871");
            DashboardShell = new ShellContent { Title = AppResources.NavDashboard, Route = "DashboardPage" };
            dashboardItem.Items.Add(DashboardShell);
            Items.Add(dashboardItem);

            var readinessGuideItem = CreateFlyoutItem(AppResources.RdyNavGuide, "\uE88E");
            readinessGuideItem.FlyoutItemIsVisible = DeviceInfo.Idiom == DeviceIdiom.Phone;
            ReadinessGuideShell = new ShellContent { Title = AppResources.RdyNavGuide, Route = "SetupReadinessGuide" };
            readinessGuideItem.Items.Add(ReadinessGuideShell);
            Items.Add(readinessGuideItem);

            var salesItem = CreateFlyoutItem(AppResources.NavPOS, "\uF17E");
            SalesShell = new ShellContent { Title = AppResources.NavPOS, Route = "SalesPage" };
            salesItem.Items.Add(SalesShell);
            Items.Add(salesItem);

            var productsItem = CreateFlyoutItem(AppResources.NavProducts, "\uEA12");
            ProductsShell = new ShellContent { Title = AppResources.NavProducts, Route = "ProductsPage" };
            productsItem.Items.Add(ProductsShell);
            Items.Add(productsItem);

            var transactionsItem = CreateFlyoutItem(AppResources.NavTransactions, "\uEF6E");
            TransactionsShell = new ShellContent { Title = AppResources.NavTransactions, Route = "TransactionsPage" };
            transactionsItem.Items.Add(TransactionsShell);
            Items.Add(transactionsItem);

            var reportsItem = CreateFlyoutItem(AppResources.NavReports, "\uEF3E");
            ReportsShell = new ShellContent { Title = AppResources.NavReports, Route = "ReportsPage" };
            reportsItem.Items.Add(ReportsShell);
            Items.Add(reportsItem);

            var fiscalLedgerItem = CreateFlyoutItem(AppResources.NavFiscalConfirmation, "\uF013");
            FiscalLedgerShell = new ShellContent { Title = AppResources.NavFiscalConfirmation, Route = "FiscalLedgerPage" };
            fiscalLedgerItem.Items.Add(FiscalLedgerShell);
            Items.Add(fiscalLedgerItem);

            var auditorDashboardItem = CreateFlyoutItem(AppResources.NavAuditDashboard, "\uEA3E");
            auditorDashboardItem.SetBinding(BaseShellItem.FlyoutItemIsVisibleProperty, new Binding("CanAccessAuditorDashboard"));
            auditorDashboardItem.Items.Add(new ShellContent
            {
                Title = AppResources.NavAuditDashboard,
                Route = "AuditorDashboard",
                ContentTemplate = new DataTemplate(typeof(AuditorDashboard)),
            });
            Items.Add(auditorDashboardItem);

            SettingsShellContent = new ShellContent
            {
                Title = AppResources.NavSettings,
                ContentTemplate = new DataTemplate(typeof(SettingsView)),
                Route = "Settings",
            };
            SettingsShellContent.SetDynamicResource(Shell.BackgroundColorProperty, "SurfaceContainerLow");
            SettingsShellContent.SetDynamicResource(Shell.ForegroundColorProperty, "OnSurface");
            SettingsShellContent.SetDynamicResource(Shell.TitleColorProperty, "OnSurface");
            SettingsShellContent.FlyoutItemIsVisible = false;
            Items.Add(SettingsShellContent);
        }
    }
}
