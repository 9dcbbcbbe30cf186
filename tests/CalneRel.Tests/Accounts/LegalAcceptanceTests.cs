/*
 * Runs the first-run legal flow on the headless app and then checks the gate without any UI. The
 * first test signs up an admin on a throw-away profile and pushes the acceptance page as a modal
 * on the main thread. It ticks the page's controls by name, clicks Accept, and polls the policy
 * service until the record appears. The second test feeds the pure gate two inputs: an older
 * bundle round-tripped through the codec, and unparsable text.
 */
using CalneRel.Core.Legal;
using CalneRel.Services.Legal;
using CalneRel.Tests.Ui;
using CalneRel.Views;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// The first-run legal modal as App pushes it for an admin: both boxes ticked and Accept pressed
/// records the acceptance against the signed-in user, and the gate no longer asks for it.
/// </summary>
[Collection("Headless")]
public sealed class LegalAcceptanceTests : IDisposable
{
    /// <summary>
    /// Shared headless MAUI host from the collection fixture; tests in the Headless collection run
    /// one at a time against its single window.
    /// </summary>
    private readonly HeadlessAppFixture _app;
    /// <summary>
    /// Throw-away profile made per test instance and disposed after each test, so no account or
    /// acceptance outlives the test.
    /// </summary>
    private readonly TestProfile _profile = new();

    public LegalAcceptanceTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task AcceptingBothPolicies_RecordsTheAcceptance_AndSatisfiesTheGate()
    {
        // Only auth and db are used; the policy service below is built on this db, and the
        // preferences part is discarded.
        var (auth, db, _) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var policy = new PolicyAcceptanceService(db);
        // Precondition: a fresh admin has not accepted yet, so the later check that acceptance is
        // no longer needed shows the click changed something.
        Assert.True(await policy.NeedsAcceptanceAsync());

        await _app.OnMainThread(async () =>
        {
            AccountsTestParts.UseAppStyles();
            // A plain root page gives the window a navigation stack to push the modal onto.
            _app.Window.Page = new ContentPage();
            var page = new LegalAcceptancePage(auth, policy);
            await _app.Window.Page.Navigation.PushModalAsync(page);
            page.FindByName<CheckBox>("TermsCheck").IsChecked = true;
            page.FindByName<CheckBox>("PrivacyCheck").IsChecked = true;
            // SendClicked raises Clicked as a tap would; the handler's work may finish after this
            // lambda returns, hence the polling below.
            page.FindByName<Button>("AcceptButton").SendClicked();
            // OnMainThread takes a function with a result here; the 0 is discarded.
            return 0;
        });
        // Polls rather than asserting at once, because the acceptance is saved asynchronously
        // after the click.
        await AccountsTestParts.Until(async () => !await policy.NeedsAcceptanceAsync(), "the acceptance was never recorded");

        Assert.Equal(PolicyAcceptanceStatus.Current, await policy.GetStatusAsync());
        var accepted = await policy.GetAcceptedAsync();
        Assert.Equal("owner", accepted!.AcceptedByUsername);
        Assert.Equal("2026-07-legal-002", accepted.BundleVersion);
        // Closing the modal is also checked by polling, because the page may pop itself after
        // saving.
        await AccountsTestParts.Until(() => Task.FromResult(_app.Window.Page!.Navigation.ModalStack.Count == 0), "the modal stayed open");
    }

    [Fact]
    public void AnAcceptanceOfAnEarlierBundle_IsOutdated_AndAnUnreadableOneIsNone()
    {
        var older = new PolicyAcceptanceRecord { BundleVersion = "2025-01-legal-001", AcceptedByUsername = "owner" };

        Assert.Equal(PolicyAcceptanceStatus.OutdatedBundle,
            PolicyAcceptanceGate.Evaluate("2026-07-legal-002", PolicyAcceptanceCodec.TryDeserialize(PolicyAcceptanceCodec.Serialize(older))));
        // Malformed JSON must not throw; whatever TryDeserialize returns for it is evaluated as
        // NotAccepted rather than OutdatedBundle.
        Assert.Equal(PolicyAcceptanceStatus.NotAccepted, PolicyAcceptanceGate.Evaluate("2026-07-legal-002", PolicyAcceptanceCodec.TryDeserialize("{not json")));
    }
}
