/*
 * Extension methods that show a notice or a yes/no question over a page, trying an app-level
 * dialog path first and falling back to the page's built-in alert.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

internal static class PageDialogExtensions
{
    public static async Task NotifyAsync(this Page page, string title, string message, string dismiss)
    {
        var alertService = page.Handler?.MauiContext?.Services.GetService<IAlertService>();

        // The resolved service only gates this branch, so with a running Application the custom
        // dialog is tried even when no service is registered; any exception it throws drops
        // through to the stock alert below.
        if (alertService is not null || Application.Current is not null)
        {
            try
            {
                await AppDialogPage.ShowAsync(page, title, message, dismiss);
                return;
            }
            catch (Exception)
            {
            }
        }

        await page.DisplayAlertAsync(title, message, dismiss);
    }

    public static async Task<bool> ConfirmAsync(this Page page, string title, string message, string accept, string cancel)
    {
        // The page's handler is tried first, then the application's, because a page that is not
        // yet attached has no handler and so no services.
        var alertService = page.Handler?.MauiContext?.Services.GetService<IAlertService>() ??
            Application.Current?.Handler?.MauiContext?.Services.GetService<IAlertService>();

        if (alertService is not null)
            return await alertService.ShowConfirmationAsync(title, message, accept, cancel);

        return await page.DisplayAlertAsync(title, message, accept, cancel);
    }
}
