/*
 * Base class for settings panels shown inside a host page, exposing busy, dirty and error state as
 * bindable properties. Derived sections run their work through RunBusyAsync, which clears the
 * error, sets busy, and on an exception stores the message and the failed action so RetryCommand
 * can run it again. CanSubmit is true only while dirty and not busy, and a change to either flag
 * raises its notification. Alerts and prompts go through HostPage and fall back to a finished
 * task, false or null when no page is set. CanLeaveAsync asks before discarding unsaved edits and
 * clears the dirty flag once leaving is allowed.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

public abstract class SettingsSection : ContentView
{
    private bool _isBusy;
    private bool _isDirty;
    private string? _pageErrorMessage;
    /// <summary>
    /// Holds the last action that threw inside RunBusyAsync and is reset to null after a success,
    /// which disables RetryCommand.
    /// </summary>
    private Func<Task>? _retryAction;

    protected SettingsSection(IAuthenticationService authService)
    {
        AuthService = authService;
        // The canExecute check reads _retryAction and IsPageBusy, so each change to either one is
        // followed by a ChangeCanExecute call.
        RetryCommand = new Command(
            async () =>
            {
                if (_retryAction is not null)
                    await RunBusyAsync(_retryAction);
            },
            () => _retryAction is not null && !IsPageBusy);
    }

    public Page? HostPage { get; set; }

    protected IAuthenticationService AuthService { get; }

    protected User? CurrentUser { get; private set; }

    public ICommand RetryCommand { get; }

    public bool HasPageError => !string.IsNullOrWhiteSpace(PageErrorMessage);

    public string? PageErrorMessage
    {
        get => _pageErrorMessage;
        private set
        {
            // HasPageError is derived from this value, so both notifications are raised together
            // and only when the text really changes.
            if (_pageErrorMessage == value)
                return;
            _pageErrorMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPageError));
        }
    }

    public bool IsPageBusy
    {
        get => _isBusy;
        protected set
        {
            if (_isBusy == value)
                return;
            _isBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmit));
            ((Command)RetryCommand).ChangeCanExecute();
            OnBusyStateChanged();
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        protected set
        {
            if (_isDirty == value)
                return;
            _isDirty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public bool CanSubmit => IsDirty && !IsPageBusy;

    protected Task DisplayAlertAsync(string title, string message, string cancel)
        => HostPage?.NotifyAsync(title, message, cancel) ?? Task.CompletedTask;

    /// <summary>
    /// With no HostPage this returns false, so ConfirmDiscardAsync reads it as cancel and a dirty
    /// section cannot be left.
    /// </summary>
    protected Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
        => HostPage?.ConfirmAsync(title, message, accept, cancel) ?? Task.FromResult(false);

    protected Task<string?> PromptForPasswordAsync(string title, string message, string acceptText)
        => HostPage is not null
            ? PasswordPromptPage.ShowAsync(HostPage, title, message, acceptText, AppResources.Cancel)
            : Task.FromResult<string?>(null);

    public virtual Task OnActivatedAsync() => Task.CompletedTask;

    public virtual void OnDeactivated()
    {
    }

    protected async Task<User?> RequireCurrentUserAsync(bool adminOnly = false)
    {
        // CurrentUser is reloaded on every call and keeps the fetched user even when the role
        // check fails and null is returned.
        CurrentUser = await AuthService.GetCurrentUserAsync();
        if (CurrentUser is not null && (!adminOnly || RolePolicy.IsAdmin(CurrentUser)))
            return CurrentUser;

        await DisplayAlertAsync(
            AppResources.ErrorWord,
            adminOnly ? AppResources.AdminOnlyMessage : AppResources.NoUserDataMsg,
            AppResources.OkBtn);
        return null;
    }

    protected async Task<User?> RequireCurrentUserAsync(AppPermission permission)
    {
        CurrentUser = await AuthService.GetCurrentUserAsync();
        if (CurrentUser is not null && RolePolicy.Has(CurrentUser, permission))
            return CurrentUser;

        await DisplayAlertAsync(AppResources.ErrorWord, AppResources.NoPermissionMsg, AppResources.OkBtn);
        return null;
    }

    protected void MarkDirty()
    {
        // Changes made while busy, such as fields filled during a load in RunBusyAsync, do not
        // mark the section dirty.
        if (!IsPageBusy)
            IsDirty = true;
    }

    protected void MarkClean() => IsDirty = false;

    protected virtual void OnBusyStateChanged()
    {
    }

    protected async Task<bool> RunBusyAsync(Func<Task> action)
    {
        // A second call while one is running returns false without running its action, so
        // overlapping calls, retries included, are dropped rather than queued.
        if (IsPageBusy)
            return false;

        try
        {
            IsPageBusy = true;
            PageErrorMessage = null;
            await action();
            _retryAction = null;
            ((Command)RetryCommand).ChangeCanExecute();
            return true;
        }
        catch (Exception ex)
        {
            // The failed delegate is kept as it is, so a retry runs the same work again, including
            // any step that had already finished before the exception.
            _retryAction = action;
            PageErrorMessage = ex.Message;
            ((Command)RetryCommand).ChangeCanExecute();
            return false;
        }
        finally
        {
            IsPageBusy = false;
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    protected async Task<bool> ConfirmDiscardAsync()
    {
        if (!IsDirty)
            return true;

        return await DisplayAlertAsync(
            AppResources.UnsavedChangesTitle,
            AppResources.SettingsUnsavedChangesBody,
            AppResources.SettingsDiscardChanges,
            AppResources.Cancel);
    }

    /// <summary>
    /// Returns true when the caller may move away, and false if the user cancels the discard
    /// prompt.
    /// </summary>
    public async Task<bool> CanLeaveAsync()
    {
        if (!await ConfirmDiscardAsync())
            return false;

        MarkClean();
        return true;
    }
}
