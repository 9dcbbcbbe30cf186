/*
 * Checks that a confirmation asked through AlertService puts a dialog page on the owner page's
 * modal stack. Pressing the accept button in that dialog completes the pending task with true and
 * empties the stack.
 */
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Ui;

/// <summary>
/// A confirmation asked through the alert service opens the app's dialog page on the window's modal
/// stack; pressing its accept button closes it and hands the answer back to the caller.
/// </summary>
[Collection("Headless")]
public sealed class AlertConfirmationTests
{
    private readonly HeadlessAppFixture _app;

    public AlertConfirmationTests(HeadlessAppFixture app) => _app = app;

    [Fact]
    public async Task Confirmation_ReturnsTheAnswerTheUserPressedInTheDialog()
    {
        // The call is not awaited, because its task completes only after the button is pressed
        // below.
        IAlertService alerts = new AlertService(new ToastService());
        var owner = await _app.OnMainThread(() =>
        {
            var page = new ContentPage();
            _app.Window.Page = page;
            return Task.FromResult(page);
        });

        var answer = alerts.ShowConfirmationAsync("Delete product", "Deactivate Coffee?", "Deactivate", "Keep");

        var dialog = await WaitForAsync(() => owner.Navigation.ModalStack.LastOrDefault());
        await _app.OnMainThread(() =>
        {
            var buttons = dialog.GetVisualTreeDescendants().OfType<Button>().ToList();
            Assert.Contains(buttons, b => b.Text == "Keep");
            buttons.Single(b => b.Text == "Deactivate").SendClicked();
            return Task.FromResult(0);
        });

        Assert.True(await answer.WaitAsync(TimeSpan.FromSeconds(5)));
        // An empty stack shows the dialog closed itself after answering.
        Assert.Empty(await _app.OnMainThread(() => Task.FromResult(owner.Navigation.ModalStack.ToList())));
    }

    private async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // Polls 100 times 50 ms apart, about five seconds.
        for (var i = 0; i < 100; i++)
        {
            if (await _app.OnMainThread(() => Task.FromResult(probe())) is { } found)
                return found;
            await Task.Delay(50);
        }
        throw new TimeoutException("The dialog never appeared.");
    }
}
