namespace CalneRel.Services.Interfaces;

/// <summary>
/// Shell navigation for view models.
/// </summary>
public interface INavigationService
{
    /// <summary>Goes to a Shell route, e.g. "//SalesPage".</summary>
    Task NavigateToAsync(string route);

    /// <summary>Goes back one step (pops the current page or modal).</summary>
    Task NavigateBackAsync();
}
