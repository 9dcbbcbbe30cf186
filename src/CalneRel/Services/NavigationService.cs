using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// INavigationService over Shell.Current. Shell resolves the routed pages through the app's
/// services itself, so the provider MauiProgram passes in is not needed here.
/// </summary>
public class NavigationService : INavigationService
{
    public NavigationService(IServiceProvider services)
    {
    }

    public Task NavigateToAsync(string route) => Shell.Current.GoToAsync(route);

    public Task NavigateBackAsync() => Shell.Current.GoToAsync("..");
}
