using CalneRel.Resources.Strings;

namespace CalneRel.Views;

/// <summary>
/// The members the page's other pieces call that none of them holds: the user-list row template
/// (the XAML binds it) and the two page dialogs.
/// </summary>
public partial class UsersSettingsPage
{
    public DataTemplate UserRowTemplate => new(CreateUserRow);

    private Task<bool> PageDialog(string title, string body, string accept, bool destructive = false)
        => DisplayAlertAsync(title, body, accept, AppResources.Cancel);

    private void PageInfo(string title, string body)
        => _ = DisplayAlertAsync(title, body, AppResources.OkBtn);
}
