using CalneRel.Controls;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Ui;

/// <summary>
/// Toasts shown through the alert service appear as cards in the page's toast host, and leave it
/// when the user closes them or when their time is up.
/// </summary>
[Collection("Headless")]
public sealed class ToastHostTests
{
    private readonly HeadlessAppFixture _app;

    public ToastHostTests(HeadlessAppFixture app) => _app = app;

    [Fact]
    public async Task Toasts_AppearAsCards_AndLeaveWhenClosedOrTimedOut()
    {
        var toasts = new ToastService();
        IAlertService alerts = new AlertService(toasts);
        var host = await _app.OnMainThread(() =>
        {
            var toastHost = new ToastHost(toasts);
            _app.Window.Page = new ContentPage { Content = new Grid { toastHost } };
            return Task.FromResult(toastHost);
        });

        await alerts.ShowToastAsync("Receipt printed", duration: 1500);
        await alerts.ShowErrorAsync("Printer offline");
        await WaitUntilAsync(() => host.Children.Count == 2 && CardTexts(host).IsSupersetOf(["Receipt printed", "Printer offline"]), TimeSpan.FromSeconds(3));

        // The error would stay 6 s on its own: the user closes it with the card's close chip.
        await _app.OnMainThread(() =>
        {
            var card = host.Children.OfType<ToastCardView>().Single(c => Texts(c).Contains("Printer offline"));
            var close = card.GetVisualTreeDescendants().OfType<Border>()
                .Single(b => b != card && b.IsVisible && b.GestureRecognizers.Count > 0);
            var tap = close.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            tap.Command!.Execute(tap.CommandParameter);
            return Task.FromResult(0);
        });
        await WaitUntilAsync(() => !CardTexts(host).Contains("Printer offline"), TimeSpan.FromSeconds(3));

        // The info toast leaves by itself once its 1.5 s are up.
        await WaitUntilAsync(() => host.Children.Count == 0, TimeSpan.FromSeconds(5));
    }

    private static HashSet<string> CardTexts(ToastHost host) =>
        host.Children.OfType<ToastCardView>().SelectMany(Texts).ToHashSet();

    private static IEnumerable<string> Texts(ToastCardView card) =>
        card.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).Where(t => t is not null);

    private async Task WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (!await _app.OnMainThread(() => Task.FromResult(condition())))
        {
            Assert.True(DateTime.UtcNow < until, "The toast host did not reach the expected cards in time.");
            await Task.Delay(50);
        }
    }
}
