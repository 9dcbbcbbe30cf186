using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Core.Accounts;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

/// <summary>
/// Sign-in with a local account. On success <see cref="LoggedIn"/> carries the route startup would
/// take for the user: Settings while a password change is due, onboarding until the business is
/// onboarded, else the dashboard.
/// </summary>
public class LoginViewModel : INotifyPropertyChanged
{
    private readonly IAuthenticationService _auth;
    private readonly IFiscalCertificateService _certificates;
    private readonly IPreferencesService _prefs;
    private string _username = "";
    private string _password = "";
    private bool _rememberMe;
    private string _errorMessage = "";
    private bool _isBusy;

    public LoginViewModel(IAuthenticationService auth, IFiscalCertificateService certificates, IPreferencesService prefs)
    {
        _auth = auth;
        _certificates = certificates;
        _prefs = prefs;
        LoginCommand = new Command(async () => await LoginAsync(), () => !IsBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after a successful sign-in with the route to open.</summary>
    public event EventHandler<string>? LoggedIn;

    public ICommand LoginCommand { get; }

    public string Username { get => _username; set => Set(ref _username, value); }

    public string Password { get => _password; set => Set(ref _password, value); }

    public bool RememberMe { get => _rememberMe; set => Set(ref _rememberMe, value); }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (Set(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                ((Command)LoginCommand).ChangeCanExecute();
        }
    }

    /// <summary>The username a remember-me sign-in saved is offered again.</summary>
    public async Task LoadAsync()
    {
        var saved = await _prefs.GetAsync("saved_username", "");
        if (!string.IsNullOrEmpty(saved) && string.IsNullOrEmpty(Username))
        {
            Username = saved;
            RememberMe = true;
        }
    }

    public async Task LoginAsync()
    {
        if (IsBusy)
            return;

        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = AppResources.LoginUsernameRequired;
            return;
        }
        if (string.IsNullOrEmpty(Password))
        {
            ErrorMessage = AppResources.LoginPasswordRequired;
            return;
        }

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            if (!await _auth.LoginAsync(Username.Trim(), Password, RememberMe))
            {
                ErrorMessage = AppResources.LoginInvalidCredentials;
                return;
            }

            await _prefs.SetAsync("saved_username", RememberMe ? Username.Trim() : "");
            Password = "";
            LoggedIn?.Invoke(this, await RouteAfterLoginAsync());
        }
        catch (Exception)
        {
            ErrorMessage = AppResources.LoginTryAgain;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<string> RouteAfterLoginAsync()
    {
        var user = await _auth.GetCurrentUserAsync();
        if (!LocalUserAccountPolicy.MayEnterApplication(user?.MustChangePassword == true))
        {
            PasswordChangeGate.Require();
            return "//Settings";
        }

        try
        {
            // If the check throws, the dashboard opens, as at startup.
            if (!await _certificates.IsOnboardedAsync())
                return "//OnboardingPage";
        }
        catch (Exception) { }
        return "//DashboardPage";
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
