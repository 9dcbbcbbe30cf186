/*
 * Builds the account and security settings view in code as a scrolling stack with a header, an
 * error banner, a profile card and a password card. Paired fields sit in two grid columns, or
 * stack in two rows on phones. InitializeComponent creates the controls, wires their text-change
 * and click handlers, starts both action buttons disabled and stores the controls in fields.
 * Styles come from FindStyle, and theme colors come from dynamic resources.
 */
namespace CalneRel.Views;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

public partial class AccountSecuritySettingsPage : SettingsSection
{
	/// <summary>
	/// Each attribute promises that its field is non-null once this method returns. The assignments
	/// at the end keep that promise, so a new field needs both an attribute and an assignment.
	/// </summary>
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UsernameEntry))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UsernameError))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(FullNameEntry))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(FullNameError))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(RoleLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LastLoginLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ProfileStatusLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveProfileButton))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CurrentPasswordEntry))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CurrentPwToggle))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NewPasswordEntry))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NewPwToggle))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ConfirmPasswordEntry))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ConfirmPwToggle))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PasswordStrengthBar))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PasswordValidationLabel))]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ChangePasswordButton))]
	private void InitializeComponent()
	{
		bool isPhone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

		this.SetDynamicResource(VisualElement.BackgroundColorProperty, "Background");

		var scrollView = new ScrollView();
		Grid.SetColumn(scrollView, 1);

		var contentStack = new VerticalStackLayout
		{
			Padding = isPhone ? new Thickness(16, 18, 16, 34) : new Thickness(34, 28, 34, 44),
			Spacing = 22,
			MaximumWidthRequest = 920
		};

		// Header
		var headerStack = new VerticalStackLayout { Spacing = 5 };
		var titleLabel = new Label
		{
			Text = AppResources.SettingsNavAccountSecurity,
			Style = FindStyle("SettingsPageTitle")
		};
		headerStack.Children.Add(titleLabel);
		var subLabel = new Label
		{
			Text = AppResources.SettingsAccountSubtitle,
			Style = FindStyle("BodyBase")
		};
		subLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
		headerStack.Children.Add(subLabel);
		contentStack.Children.Add(headerStack);

		var errorBanner = new SettingsErrorBanner();
		contentStack.Children.Add(errorBanner);

		// Profile card
		var profCard = new Border { Style = FindStyle("SettingsCard") };
		var profStack = new VerticalStackLayout { Spacing = 16 };

		var profHeader = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 12
		};
		var profIconBorder = new Border { Style = FindStyle("CardIconChip") };
		Grid.SetColumn(profIconBorder, 0);
		profIconBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryContainer");
		var profIcon = new Label
		{
			Text = "\uF0D3",
			Style = FindStyle("CardIconGlyph")
		};
		profIcon.SetDynamicResource(Label.TextColorProperty, "OnPrimaryContainer");
		profIconBorder.Content = profIcon;
		profHeader.Children.Add(profIconBorder);
		var profSec = new Label
		{
			Text = AppResources.SettingsUserProfile,
			Style = FindStyle("SettingsSectionTitle"),
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(profSec, 1);
		profHeader.Children.Add(profSec);
		profStack.Children.Add(profHeader);

		var divider1 = new BoxView { Style = FindStyle("CardDivider") };
		profStack.Children.Add(divider1);

		var nameGrid = new Grid
		{
			ColumnDefinitions = isPhone
				? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
				: new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			RowDefinitions = isPhone
				? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto))
				: new RowDefinitionCollection(new RowDefinition(GridLength.Auto)),
			ColumnSpacing = 16,
			RowSpacing = 14
		};

		var usernameStack = new VerticalStackLayout { Spacing = 6 };
		Grid.SetRow(usernameStack, 0);
		Grid.SetColumn(usernameStack, 0);
		var usernameLabel = new Label
		{
			Text = AppResources.Username,
			Style = FindStyle("LabelCaps")
		};
		usernameStack.Children.Add(usernameLabel);
		var usernameCard = new Border { Style = FindStyle("SettingsField") };
		var usernameEntry = new Entry { Style = FindStyle("StandardEntry") };
		usernameEntry.TextChanged += OnProfileChanged;
		usernameCard.Content = usernameEntry;
		usernameStack.Children.Add(usernameCard);
		var usernameError = new Label
		{
			Style = FindStyle("ErrorLabel"),
			IsVisible = false
		};
		usernameStack.Children.Add(usernameError);
		nameGrid.Children.Add(usernameStack);

		var nameFieldStack = new VerticalStackLayout { Spacing = 6 };
		Grid.SetRow(nameFieldStack, isPhone ? 1 : 0);
		Grid.SetColumn(nameFieldStack, isPhone ? 0 : 1);
		var nameFieldLabel = new Label
		{
			Text = AppResources.SettingsFullName,
			Style = FindStyle("LabelCaps")
		};
		nameFieldStack.Children.Add(nameFieldLabel);
		var nameCard = new Border { Style = FindStyle("SettingsField") };
		var nameEntry = new Entry { Style = FindStyle("StandardEntry") };
		nameEntry.TextChanged += OnProfileChanged;
		nameCard.Content = nameEntry;
		nameFieldStack.Children.Add(nameCard);
		var nameError = new Label
		{
			Style = FindStyle("ErrorLabel"),
			IsVisible = false
		};
		nameFieldStack.Children.Add(nameError);
		nameGrid.Children.Add(nameFieldStack);
		profStack.Children.Add(nameGrid);

		var readGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 16
		};
		var roleStack = new VerticalStackLayout { Spacing = 4 };
		var roleLabel = new Label
		{
			Text = AppResources.SettingsRole,
			Style = FindStyle("LabelCaps")
		};
		roleStack.Children.Add(roleLabel);
		var roleVal = new Label { Style = FindStyle("BodyBase") };
		roleStack.Children.Add(roleVal);
		readGrid.Children.Add(roleStack);

		var loginStack = new VerticalStackLayout { Spacing = 4 };
		Grid.SetColumn(loginStack, 1);
		var loginLabel = new Label
		{
			Text = AppResources.SettingsLastLogin,
			Style = FindStyle("LabelCaps")
		};
		loginStack.Children.Add(loginLabel);
		var loginVal = new Label { Style = FindStyle("AuditCode") };
		loginStack.Children.Add(loginVal);
		readGrid.Children.Add(loginStack);
		profStack.Children.Add(readGrid);

		var saveRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)),
			ColumnSpacing = 12
		};
		var profStatusLabel = new Label
		{
			Style = FindStyle("BodySm"),
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(profStatusLabel, 0);
		saveRow.Children.Add(profStatusLabel);
		var saveProfileButton = new Button
		{
			Text = AppResources.SettingsSaveProfile,
			Style = FindStyle("PrimaryButton")
		};
		Grid.SetColumn(saveProfileButton, 1);
		saveProfileButton.Clicked += OnSaveProfileClicked;
		saveProfileButton.IsEnabled = false;
		saveRow.Children.Add(saveProfileButton);
		profStack.Children.Add(saveRow);

		profCard.Content = profStack;
		contentStack.Children.Add(profCard);

		// Password card
		var passwordCard = new Border { Style = FindStyle("SettingsCard") };
		var passwordStack = new VerticalStackLayout { Spacing = 15 };

		var passwordHeader = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 12
		};
		var passwordIconBorder = new Border { Style = FindStyle("CardIconChip") };
		Grid.SetColumn(passwordIconBorder, 0);
		passwordIconBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SecondaryContainer");
		var passwordIcon = new Label
		{
			Text = "\uE73C",
			Style = FindStyle("CardIconGlyph")
		};
		passwordIcon.SetDynamicResource(Label.TextColorProperty, "OnSecondaryContainer");
		passwordIconBorder.Content = passwordIcon;
		passwordHeader.Children.Add(passwordIconBorder);
		var passwordTitle = new Label
		{
			Text = AppResources.ChangePassword,
			Style = FindStyle("SettingsSectionTitle"),
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(passwordTitle, 1);
		passwordHeader.Children.Add(passwordTitle);
		passwordStack.Children.Add(passwordHeader);

		var divider2 = new BoxView { Style = FindStyle("CardDivider") };
		passwordStack.Children.Add(divider2);

		var passwordInfo = new Label
		{
			Text = AppResources.SettingsPasswordHelp,
			Style = FindStyle("BodySm")
		};
		passwordStack.Children.Add(passwordInfo);

		var currentPwStack = new VerticalStackLayout { Spacing = 6 };
		var currentPwLabel = new Label
		{
			Text = AppResources.SettingsCurrentPassword,
			Style = FindStyle("LabelCaps")
		};
		currentPwStack.Children.Add(currentPwLabel);
		var currentPwCard = new Border { Style = FindStyle("SettingsField") };
		var currentPwGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto))
		};
		var currentPwEntry = new Entry
		{
			IsPassword = true,
			Style = FindStyle("StandardEntry")
		};
		Grid.SetColumn(currentPwEntry, 0);
		currentPwEntry.TextChanged += OnPasswordChanged;
		currentPwGrid.Children.Add(currentPwEntry);
		var currentPwToggle = new Button
		{
			Text = "\uE8F4",
			FontFamily = "MaterialSymbols",
			FontSize = 18,
			BackgroundColor = Colors.Transparent,
			WidthRequest = 46,
			Padding = new Thickness(0)
		};
		Grid.SetColumn(currentPwToggle, 1);
		currentPwToggle.SetDynamicResource(Button.TextColorProperty, "OnSurfaceVariant");
		currentPwToggle.Clicked += OnToggleCurrentPassword;
		currentPwGrid.Children.Add(currentPwToggle);
		currentPwCard.Content = currentPwGrid;
		currentPwStack.Children.Add(currentPwCard);
		passwordStack.Children.Add(currentPwStack);

		var newPwGridLayout = new Grid
		{
			ColumnDefinitions = isPhone
				? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
				: new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			RowDefinitions = isPhone
				? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto))
				: new RowDefinitionCollection(new RowDefinition(GridLength.Auto)),
			ColumnSpacing = 16,
			RowSpacing = 14
		};

		var newPwStack = new VerticalStackLayout { Spacing = 6 };
		Grid.SetColumn(newPwStack, 0);
		var newPwLabel = new Label
		{
			Text = AppResources.SettingsNewPassword,
			Style = FindStyle("LabelCaps")
		};
		newPwStack.Children.Add(newPwLabel);
		var newPwCard = new Border { Style = FindStyle("SettingsField") };
		var newPwGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto))
		};
		var newPwEntry = new Entry
		{
			IsPassword = true,
			Style = FindStyle("StandardEntry")
		};
		Grid.SetColumn(newPwEntry, 0);
		newPwEntry.TextChanged += OnPasswordChanged;
		newPwGrid.Children.Add(newPwEntry);
		var newPwToggle = new Button
		{
			Text = "\uE8F4",
			FontFamily = "MaterialSymbols",
			FontSize = 18,
			BackgroundColor = Colors.Transparent,
			WidthRequest = 46,
			Padding = new Thickness(0)
		};
		Grid.SetColumn(newPwToggle, 1);
		newPwToggle.SetDynamicResource(Button.TextColorProperty, "OnSurfaceVariant");
		newPwToggle.Clicked += OnToggleNewPassword;
		newPwGrid.Children.Add(newPwToggle);
		newPwCard.Content = newPwGrid;
		newPwStack.Children.Add(newPwCard);
		newPwGridLayout.Children.Add(newPwStack);

		var confirmPwStack = new VerticalStackLayout { Spacing = 6 };
		Grid.SetRow(confirmPwStack, isPhone ? 1 : 0);
		Grid.SetColumn(confirmPwStack, isPhone ? 0 : 1);
		var confirmPwLabel = new Label
		{
			Text = AppResources.ConfirmPasswordPlaceholder,
			Style = FindStyle("LabelCaps")
		};
		confirmPwStack.Children.Add(confirmPwLabel);
		var confirmPwCard = new Border { Style = FindStyle("SettingsField") };
		var confirmPwGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto))
		};
		var confirmPwEntry = new Entry
		{
			IsPassword = true,
			Style = FindStyle("StandardEntry")
		};
		Grid.SetColumn(confirmPwEntry, 0);
		confirmPwEntry.TextChanged += OnPasswordChanged;
		confirmPwGrid.Children.Add(confirmPwEntry);
		var confirmPwToggle = new Button
		{
			Text = "\uE8F4",
			FontFamily = "MaterialSymbols",
			FontSize = 18,
			BackgroundColor = Colors.Transparent,
			WidthRequest = 46,
			Padding = new Thickness(0)
		};
		Grid.SetColumn(confirmPwToggle, 1);
		confirmPwToggle.SetDynamicResource(Button.TextColorProperty, "OnSurfaceVariant");
		confirmPwToggle.Clicked += OnToggleConfirmPassword;
		confirmPwGrid.Children.Add(confirmPwToggle);
		confirmPwCard.Content = confirmPwGrid;
		confirmPwStack.Children.Add(confirmPwCard);
		newPwGridLayout.Children.Add(confirmPwStack);
		passwordStack.Children.Add(newPwGridLayout);

		var strengthBar = new ProgressBar
		{
			HeightRequest = 5,
			Progress = 0
		};
		strengthBar.SetDynamicResource(ProgressBar.ProgressColorProperty, "Error");
		passwordStack.Children.Add(strengthBar);

		var validationLabel = new Label { Style = FindStyle("ErrorLabel") };
		passwordStack.Children.Add(validationLabel);

		var changePasswordButton = new Button
		{
			Text = AppResources.SettingsChangePassword,
			Style = FindStyle("PrimaryButton"),
			HorizontalOptions = LayoutOptions.End
		};
		changePasswordButton.Clicked += OnChangePasswordClicked;
		changePasswordButton.IsEnabled = false;
		passwordStack.Children.Add(changePasswordButton);

		passwordCard.Content = passwordStack;
		contentStack.Children.Add(passwordCard);

		var activityIndicator = new ActivityIndicator();
		activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsPageBusy"));
		activityIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPageBusy"));
		activityIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "Primary");
		contentStack.Children.Add(activityIndicator);

		scrollView.Content = contentStack;

		this.UsernameEntry = usernameEntry;
		this.UsernameError = usernameError;
		this.FullNameEntry = nameEntry;
		this.FullNameError = nameError;
		this.RoleLabel = roleVal;
		this.LastLoginLabel = loginVal;
		this.ProfileStatusLabel = profStatusLabel;
		this.SaveProfileButton = saveProfileButton;
		this.CurrentPasswordEntry = currentPwEntry;
		this.CurrentPwToggle = currentPwToggle;
		this.NewPasswordEntry = newPwEntry;
		this.NewPwToggle = newPwToggle;
		this.ConfirmPasswordEntry = confirmPwEntry;
		this.ConfirmPwToggle = confirmPwToggle;
		this.PasswordStrengthBar = strengthBar;
		this.PasswordValidationLabel = validationLabel;
		this.ChangePasswordButton = changePasswordButton;

		this.Content = scrollView;
	}

	/// <summary>
	/// Returns the Style registered under the key.
	/// </summary>
	private Style FindStyle(string key)
	{
		// Searches the page's own resources first, then the application's. If Application.Current
		// is null, the comparison with true fails and the second lookup is skipped.
		if (Resources.TryGetValue(key, out var value) || Application.Current?.Resources.TryGetValue(key, out value) == true)
			return value as Style;
		// Null is returned when neither dictionary has the key. A found value that is not a Style
		// also comes back as null through the as cast.
		return null;
	}
}
