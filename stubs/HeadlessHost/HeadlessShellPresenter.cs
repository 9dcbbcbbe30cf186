// Stand-in for the platform's Shell renderer on a machine with no screen: it draws nothing, but like the
// renderer it gives each Shell the window shows a handler carrying the window's MauiContext, and it asks the
// current ShellContent for its page (GetOrCreateContent) whenever the Shell's current location changes, so
// the page is created (from its DataTemplate / DI), becomes Shell.CurrentPage, gets its Appearing, and
// Shell.Navigated fires (MAUI holds Navigated back until the page exists).
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;

namespace CalneRel.HeadlessHost;

internal static class HeadlessShellPresenter
{
    private static readonly ConditionalWeakTable<Shell, object> Watched = new();

    public static void Attach(Window window)
    {
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
                Show(window, window.Page);
        };
        Show(window, window.Page);
    }

    private static void Show(Window window, Page? page)
    {
        if (page is not Shell shell)
            return;
        if (shell.Handler is null)
        {
            var handler = new HeadlessShellHandler();
            handler.SetMauiContext(window.Handler!.MauiContext!);
            shell.Handler = handler;
        }
        if (!Watched.TryGetValue(shell, out _))
        {
            Watched.Add(shell, new object());
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState) || e.PropertyName == nameof(Shell.CurrentItem))
                    ShowCurrentContent(shell);
            };
        }
        ShowCurrentContent(shell);
    }

    private static void ShowCurrentContent(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }
}
