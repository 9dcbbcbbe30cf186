/*
 * Handles deleting a user and an administrator's password reset on a settings page. Each handler
 * reads the UserRow from the clicked Button's CommandParameter, asks for confirmation or input,
 * then runs the database call inside RunBusyAsync. A failed call throws InvalidOperationException
 * with a localized message before the audit log entry is written.
 */
using System;
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;

namespace CalneRel.Views {
public partial class UsersSettingsPage : SettingsSection {
    private async void OnDeleteUser(object? sender)
    {
        var user = (sender as Button)?.CommandParameter as UserRow;
        // Returns silently when nothing is selected, nobody is signed in, or the row is not
        // deletable.
        if (user == null || CurrentUser == null || !user.CanDelete) return;
        if (!await DisplayAlertAsync(
                AppResources.ConfirmDeletionTitle,
                string.Format(AppResources.DeleteUserConfirmFormat, user.Username),
                AppResources.DeleteBtn, AppResources.Cancel))
            return;

        await RunBusyAsync(async () =>
        {
            var deleted = await _databaseService.DeleteUserAsync(user.Id);
            // Throwing here skips the log and reload, so only successful deletes are audited.
            if (!deleted)
                throw new InvalidOperationException(AppResources.DeleteUserFailedMsg);

            await _databaseService.LogActionAsync(
                "Users", "USER_DELETED", user.Id.ToString(), user,
                new { DeletedBy = CurrentUser.Username, DeletedAt = DateTime.Now }, CurrentUser.Id);

            // Reloads the list so the deleted row disappears.
            await LoadUsersAsync();
        });
    }
    private async void OnResetPassword(object? sender)
    {
        var user = (sender as Button)?.CommandParameter as UserRow;
        if (user == null || CurrentUser == null)
            return;

        string? password = await PromptForPasswordAsync(AppResources.UsersResetPasswordTitle,
            string.Format(AppResources.UsersNewPasswordForFormat, user.Username), "Ruaj");
        // A cancelled or blank entry ends here without validation.
        if (string.IsNullOrWhiteSpace(password))
            return;

        // Validation runs before the busy block, so a rejected password only shows an alert and
        // never reaches the database.
        var (isValid, error) = Services.PasswordPolicy.Validate(password);
        if (!isValid)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, error!, AppResources.OkBtn);
            return;
        }

        await RunBusyAsync(async () =>
        {
            bool ok = await _databaseService.AdminResetPasswordAsync(user.Id, password);
            if (!ok)
                throw new InvalidOperationException(AppResources.UsersPasswordNotResetMsg);

            // The old-value argument is null, so no password data is logged.
            await _databaseService.LogActionAsync(
                "Users", "PASSWORD_ADMIN_RESET", user.Id.ToString(), null,
                new { ResetBy = CurrentUser.Username, ResetAt = DateTime.Now }, CurrentUser.Id);
        });
    }
}
}
