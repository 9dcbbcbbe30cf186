/*
 * Manages user accounts and per-role permissions. On first activation it calls
 * RequireCurrentUserAsync with ManageUsers; if that yields a user, it loads every user into a
 * sorted master list, copies a filtered view into the bound Users collection, and sets the
 * permission switches from the current role grants. Saving permissions turns the switch states
 * into grant sets for Operator and Auditor, persists them and rebuilds notification badges.
 * Creating, resetting and deactivating users run inside RunBusyAsync, and create and delete reload
 * the list afterward.
 */
using System.Collections.ObjectModel;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;

namespace CalneRel.Views;

public partial class UsersSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IRolePermissionService _rolePermissionService;
    private readonly IToastService _toastService;
    private readonly NotificationBadgeService _notificationBadges;
    /// <summary>
    /// Master list of every loaded user, sorted by username; Users holds only the rows matching
    /// _search, so clearing the search restores all rows without a database call.
    /// </summary>
    private readonly List<UserRow> _allUsers = new List<UserRow>();
    /// <summary>
    /// Set only at the end of a completed load, so if RequireCurrentUserAsync returns null the next
    /// activation tries again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Trimmed search text; empty or whitespace means no filter.
    /// </summary>
    private string _search = "";

    public ObservableCollection<UserRow> Users { get; } = new ObservableCollection<UserRow>();

    public UsersSettingsPage(IAuthenticationService authService, IDatabaseService databaseService,
        IRolePermissionService rolePermissionService, IToastService toastService,
        NotificationBadgeService notificationBadges) : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _rolePermissionService = rolePermissionService;
        _toastService = toastService;
        _notificationBadges = notificationBadges;
        // Starts the role picker at its first entry, the same index ClearCreateForm restores.
        NewRolePicker.SelectedIndex = 0;
        // Binds the XAML to this page, so it can read Users and UserCountText.
        BindingContext = this;
    }

    /// <summary>
    /// Counts all loaded users, not the filtered rows. Because _allUsers is a plain list,
    /// LoadUsersAsync raises the change notification by hand.
    /// </summary>
    public string UserCountText => string.Format(CalneRel.Resources.Strings.AppResources.UsersCountFormat, _allUsers.Count);

    public override async Task OnActivatedAsync()
    {
        // Loads once per page instance; the refresh button reloads explicitly.
        if (_loaded) return;
        await RunBusyAsync(async () =>
        {
            if (await RequireCurrentUserAsync(AppPermission.ManageUsers) == null) return;
            await LoadUsersAsync();
            PopulatePermissionSwitches();
            _loaded = true;
        });
    }

    private void PopulatePermissionSwitches()
    {
        // A role with no entry in the grants gets an empty set, so all of its switches show off.
        var grants = RolePolicy.CurrentGrants();
        var op = grants.TryGetValue(UserRole.Operator, out var o) ? o : new HashSet<AppPermission>();
        var au = grants.TryGetValue(UserRole.Auditor, out var a) ? a : new HashSet<AppPermission>();
        SwOpIssue.IsToggled = op.Contains(AppPermission.IssueCoupons);
        SwOpReprint.IsToggled = op.Contains(AppPermission.ReprintCoupons);
        SwOpCancel.IsToggled = op.Contains(AppPermission.CancelCoupons);
        SwOpReturn.IsToggled = op.Contains(AppPermission.ReturnCoupons);
        SwOpProducts.IsToggled = op.Contains(AppPermission.ManageProducts);
        SwOpUsers.IsToggled = op.Contains(AppPermission.ManageUsers);
        SwOpAudit.IsToggled = op.Contains(AppPermission.AccessAuditorDashboard);
        SwAuIssue.IsToggled = au.Contains(AppPermission.IssueCoupons);
        SwAuReprint.IsToggled = au.Contains(AppPermission.ReprintCoupons);
        SwAuCancel.IsToggled = au.Contains(AppPermission.CancelCoupons);
        SwAuReturn.IsToggled = au.Contains(AppPermission.ReturnCoupons);
        SwAuProducts.IsToggled = au.Contains(AppPermission.ManageProducts);
        SwAuUsers.IsToggled = au.Contains(AppPermission.ManageUsers);
        SwAuAudit.IsToggled = au.Contains(AppPermission.AccessAuditorDashboard);
    }

    private async void OnSavePermissionsClicked(object sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            // Only Operator and Auditor are built here; no switch set exists for any other role.
            var grants = new Dictionary<UserRole, HashSet<AppPermission>>
            {
                [UserRole.Operator] = Collect(SwOpIssue, SwOpReprint, SwOpCancel, SwOpReturn, SwOpProducts, SwOpUsers, SwOpAudit),
                [UserRole.Auditor]  = Collect(SwAuIssue, SwAuReprint, SwAuCancel, SwAuReturn, SwAuProducts, SwAuUsers, SwAuAudit),
            };
            await _rolePermissionService.SaveAsync(grants, CurrentUser?.Id);
            // Badges are rebuilt after the save, so they are recomputed from the new grants.
            await _notificationBadges.RebuildAsync();
            PermSaveStatus.Text = string.Format(CalneRel.Resources.Strings.AppResources.SavedAtTimeFormat, DateTime.Now);
            PermSaveStatus.TextColor = Colors.Green;
            _toastService.ShowSuccess(CalneRel.Resources.Strings.AppResources.RolePermsSavedToast);
        });
    }

    /// <summary>
    /// Switch parameters map positionally to permissions, so callers must pass them in this order;
    /// swapping two arguments would save the wrong permission. With every switch off, the result is
    /// an empty set.
    /// </summary>
    private static HashSet<AppPermission> Collect(Switch issue, Switch reprint, Switch cancel, Switch ret,
        Switch products, Switch users, Switch audit)
    {
        var set = new HashSet<AppPermission>();
        if (issue.IsToggled) set.Add(AppPermission.IssueCoupons);
        if (reprint.IsToggled) set.Add(AppPermission.ReprintCoupons);
        if (cancel.IsToggled) set.Add(AppPermission.CancelCoupons);
        if (ret.IsToggled) set.Add(AppPermission.ReturnCoupons);
        if (products.IsToggled) set.Add(AppPermission.ManageProducts);
        if (users.IsToggled) set.Add(AppPermission.ManageUsers);
        if (audit.IsToggled) set.Add(AppPermission.AccessAuditorDashboard);
        return set;
    }

    private async Task LoadUsersAsync()
    {
        var users = await _databaseService.GetAllUsersAsync();
        _allUsers.Clear();
        // The sort is current-culture and case-insensitive. A null FullName becomes "" and a null
        // Role becomes "Operator". The sixth argument is true only when a current user exists and
        // the row is not that user, not the first account and not an Admin; for example, any Admin
        // row gets false.
        _allUsers.AddRange(users
            .OrderBy(u => u.Username, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new UserRow(
                u.Id, u.Username, u.FullName ?? "", u.Role ?? "Operator", u.LastLoginDate,
                CurrentUser != null && u.Id != CurrentUser.Id && !u.IsFirstAccount && u.RoleEnum() != UserRole.Admin,
                u.IsActive)));
        // Reapplies the current search, so a reload keeps the visible filter.
        ApplyFilter();
        OnPropertyChanged(nameof(UserCountText));
    }

    private void ApplyFilter()
    {
        // A row matches when its username, full name or role contains the search text,
        // case-insensitive; "aud" matches the role "Auditor". An empty search reuses _allUsers
        // without filtering.
        var rows = string.IsNullOrWhiteSpace(_search)
            ? _allUsers
            : _allUsers.Where(u => u.Username.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                                 || u.FullName.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                                 || u.Role.Contains(_search, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Users is cleared and refilled item by item, which raises one collection change per row.
        Users.Clear();
        foreach (var r in rows) Users.Add(r);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Null text becomes "", and trimming lets " bob " match "bob".
        _search = e.NewTextValue?.Trim() ?? "";
        ApplyFilter();
    }

    private void OnShowAddUserClicked(object sender, EventArgs e)
    {
        // Clearing first ensures an earlier attempt's input and message are not shown again.
        ClearCreateForm();
        AddUserOverlay.IsVisible = true;
        NewUsernameEntry.Focus();
    }

    private void OnCloseAddUserClicked(object sender, EventArgs e) => AddUserOverlay.IsVisible = false;

    private void OnCreateFormChanged(object sender, EventArgs e) => ValidateCreateForm();

    private bool ValidateCreateForm()
    {
        // Username and full name are trimmed, but the passwords are not, so spaces count and the
        // confirm check is ordinal and case-sensitive.
        var username = NewUsernameEntry.Text?.Trim() ?? "";
        var fullName = NewFullNameEntry.Text?.Trim() ?? "";
        var password = NewPasswordEntry.Text ?? "";
        var confirm = ConfirmPasswordEntry.Text ?? "";

        var pwCheck = PasswordPolicy.Validate(password);
        string error = "";
        // Checks run in order (required fields, then password policy, then confirmation), and only
        // the first error is shown.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(fullName))
            error = CalneRel.Resources.Strings.AppResources.UsersRequiredFieldsMsg;
        else if (!pwCheck.Ok)
            error = pwCheck.Error;
        else if (!string.Equals(password, confirm, StringComparison.Ordinal))
            error = CalneRel.Resources.Strings.AppResources.UsersPasswordsDoNotMatch;

        // A missing role also fails validation; if no text error exists in that case, the label is
        // left empty but red.
        var valid = string.IsNullOrEmpty(error) && NewRolePicker.SelectedItem != null;
        CreateValidationLabel.Text = valid ? CalneRel.Resources.Strings.AppResources.UsersFormReadyMsg : error;
        CreateValidationLabel.TextColor = valid ? Colors.Green : Colors.Red;
        // The button stays disabled while the page is busy, even when the form is valid.
        CreateButton.IsEnabled = valid && !IsPageBusy;
        return valid;
    }

    protected override void OnBusyStateChanged()
    {
        // CreateButton is null until InitializeComponent has run, so a busy-state change before
        // then is ignored.
        if (CreateButton == null) return;
        if (IsPageBusy)
        {
            CreateButton.IsEnabled = false;
            return;
        }

        // Create-form fields are cleared after a successful create. Re-evaluating then could show a false
        // "required fields" error even though the user just succeeded.
        var hasInput = !string.IsNullOrWhiteSpace(NewUsernameEntry.Text)
                       || !string.IsNullOrWhiteSpace(NewFullNameEntry.Text)
                       || !string.IsNullOrEmpty(NewPasswordEntry.Text)
                       || !string.IsNullOrEmpty(ConfirmPasswordEntry.Text);
        // Only re-validate when a field holds input, so an empty form after a successful create
        // stays without an error message; a duplicate-name refusal stays until the form is edited.
        if (hasInput && CreateValidationLabel.Text != CalneRel.Resources.Strings.AppResources.UsernameExistsMsg) ValidateCreateForm();
    }

    private async void OnCreateClicked(object sender, EventArgs e)
    {
        // Validates again on click and requires CurrentUser, because its Id and Username are used
        // for the audit log.
        if (!ValidateCreateForm() || CurrentUser == null) return;
        await RunBusyAsync(async () =>
        {
            var username = NewUsernameEntry.Text.Trim();
            // Duplicate check uses the trimmed username. On a match the overlay stays open with
            // the message, and nothing is written.
            if (await _databaseService.GetUserByUsernameAsync(username) != null)
            {
                CreateValidationLabel.Text = CalneRel.Resources.Strings.AppResources.UsernameExistsMsg;
                CreateValidationLabel.TextColor = Colors.Red;
                return;
            }

            var user = new User
            {
                Username = username,
                FullName = NewFullNameEntry.Text.Trim(),
                Role = NewRolePicker.SelectedItem.ToString()!,
                CreatedDate = DateTime.Now,
                LastLoginDate = DateTime.MinValue,
                IsActive = true,
                IsFirstAccount = false,
                // Admin assigned password — force change at next login
                MustChangePassword = true,
            };

            // A false result becomes an exception, so the audit log, form clearing and reload are
            // all skipped.
            if (!await _databaseService.CreateUserAsync(user, NewPasswordEntry.Text))
                throw new InvalidOperationException(CalneRel.Resources.Strings.AppResources.CreateUserFailedMsg);
            // Records the new user's name, full name and role, plus the creator's username.
            await _databaseService.LogActionAsync("Users", "USER_CREATED", user.Id.ToString(), null,
                new { user.Username, user.FullName, user.Role, By = CurrentUser.Username }, CurrentUser.Id);
            // Clears and hides the form before reloading, so the new row appears with an empty
            // overlay.
            ClearCreateForm();
            AddUserOverlay.IsVisible = false;
            await LoadUsersAsync();
        });
    }

    private void ClearCreateForm()
    {
        NewUsernameEntry.Text = "";
        NewFullNameEntry.Text = "";
        NewPasswordEntry.Text = "";
        ConfirmPasswordEntry.Text = "";
        NewRolePicker.SelectedIndex = 0;
        CreateValidationLabel.Text = "";
        CreateButton.IsEnabled = false;
    }

    private async void OnResetClicked(object sender, EventArgs e)
    {
        // Reads the row from the button's BindingContext; any other sender is ignored.
        if (sender is not Button { BindingContext: UserRow row }) return;
        if (!await PageDialog(CalneRel.Resources.Strings.AppResources.UsersResetConfirmTitle,
                string.Format(CalneRel.Resources.Strings.AppResources.UsersResetConfirmBody, row.Username),
                CalneRel.Resources.Strings.AppResources.UsersResetBtn)) return;
        await RunBusyAsync(async () =>
        {
            await _databaseService.ResetUserPasswordAsync(row.Id);
            PageInfo(CalneRel.Resources.Strings.AppResources.UsersResetSentTitle,
                string.Format(CalneRel.Resources.Strings.AppResources.UsersResetSentBody, row.Username));
        });
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: UserRow row }) return;
        if (!await PageDialog(CalneRel.Resources.Strings.AppResources.UsersDeleteConfirmTitle,
                string.Format(CalneRel.Resources.Strings.AppResources.UsersDeleteConfirmBody, row.Username),
                CalneRel.Resources.Strings.AppResources.DeleteBtn, destructive: true)) return;
        await RunBusyAsync(async () =>
        {
            // Delete deactivates the account rather than removing it. The audit entry is written
            // only when a current user exists, and the reload shows the updated row.
            await _databaseService.DeactivateUserAsync(row.Id);
            if (CurrentUser != null)
                await _databaseService.LogActionAsync("Users", AuditActions.UserDeactivated,
                    row.Id.ToString(), null, new { row.Username, By = CurrentUser.Username }, CurrentUser.Id);
            await LoadUsersAsync();
        });
    }

    /// <summary>
    /// Reloads directly, without checking _loaded and without clearing the search, so the current
    /// filter still applies.
    /// </summary>
    private async void OnRefreshClicked(object sender, EventArgs e)
        => await RunBusyAsync(LoadUsersAsync);
}
