/*
 * Tests the licence settings page and the QR decoder. The page test creates an admin and hosts the
 * page as the content of a ContentPage on the headless window. It activates the page, pastes a
 * token signed with a freshly generated key, and presses the apply button found by its localised
 * text. It then polls until the import message shows and checks each status control still reports
 * the missing state. The QR test gives LicenseQrCodec.Decode the same token raw with whitespace
 * and as unpadded base64url, plus malformed JSON and non-licence text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Tests.Ui;
using CalneRel.Views;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// Settings › Licence for a signed-in admin: no licence is installed, and a pasted signed token is
/// refused (the build trusts no licence key), so the page keeps showing the missing state.
/// </summary>
[Collection("Headless")]
public sealed class LicencePageTests : IDisposable
{
    private readonly HeadlessAppFixture _app;
    private readonly TestProfile _profile = new();

    public LicencePageTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task APastedLicence_IsRefused_AndThePageShowsNoLicence()
    {
        // Only auth and preferences are used; LicenseService is built over this same preferences
        // instance.
        var (auth, _, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);

        var page = await _app.OnMainThread(async () =>
        {
            AccountsTestParts.UseAppStyles();
            var p = new LicenseSettingsPage(auth, new LicenseService(prefs), new NoBinding());
            _app.Window.Page = new ContentPage { Content = p };
            // Activated by hand before the import, since the page is set as content rather than
            // navigated to.
            await p.OnActivatedAsync();
            p.FindByName<Editor>("ImportEditor").Text = SignedToken();
            // The apply button is found by its localised text, not by name; Single fails the test
            // if no button, or more than one, carries that text.
            p.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == AppResources.LicImportApply).SendClicked();
            return p;
        });
        // The label is looked up after the main-thread block returns and is read later only
        // through OnMainThread.
        var message = page.FindByName<Label>("ImportMessageLabel");
        // The message label becoming visible is the signal that the import finished, since the
        // click handler runs asynchronously.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(message.IsVisible)), "no import outcome was shown");

        await _app.OnMainThread(() =>
        {
            Assert.Equal(AppResources.LicMsgImportFailed, message.Text);
            Assert.Equal(AppResources.LicStatusMissing, page.FindByName<Label>("StatusPillLabel").Text);
            Assert.Equal(AppResources.LicBannerMissing, page.FindByName<Label>("StatusReasonLabel").Text);
            Assert.False(page.FindByName<Grid>("ValidityGrid").IsVisible);
            Assert.False(page.FindByName<Button>("RemoveButton").IsVisible);
            // A refused import leaves the pasted text in the editor.
            Assert.False(string.IsNullOrEmpty(page.FindByName<Editor>("ImportEditor").Text));
            return Task.FromResult(0);
        });
        // Read from the static LicenseStorage after the UI checks: a refused import stores no
        // token.
        Assert.False(LicenseStorage.HasToken);
    }

    [Fact]
    public void ALicenceQrCode_CarriesTheEnvelope_AndOtherCodesAreNotImported()
    {
        var token = SignedToken();
        // Builds the base64url form by hand: standard Base64, padding stripped, '+' turned to '-'
        // and '/' to '_'.
        var b64url = Convert.ToBase64String(Encoding.UTF8.GetBytes(token)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Surrounding whitespace is dropped, and both the raw and the base64url forms decode to
        // CompactToken with the token text unchanged.
        Assert.Equal(new LicenseQrResult(LicenseQrKind.CompactToken, token), LicenseQrCodec.Decode(" " + token + "\n"));
        Assert.Equal(new LicenseQrResult(LicenseQrKind.CompactToken, token), LicenseQrCodec.Decode(b64url));
        // Truncated JSON counts as Malformed, while well-formed JSON or a plain URL without
        // licence fields counts as NotLicense.
        Assert.Equal(LicenseQrKind.Malformed, LicenseQrCodec.Decode("{\"Payload\": {").Kind);
        Assert.Equal(LicenseQrKind.NotLicense, LicenseQrCodec.Decode("{\"url\":\"https://example.invalid\"}").Kind);
        Assert.Equal(LicenseQrKind.NotLicense, LicenseQrCodec.Decode("https://example.invalid/x").Kind);
    }

    /// <summary>A token signed with a key of the test's own, which the build does not trust.</summary>
    private static string SignedToken()
    {
        // Dates relative to now keep the licence inside its validity window whenever the test
        // runs, so a refusal can only come from the signature.
        var payload = new LicensePayload
        {
            LicenseId = "LIC-1", CustomerName = "Shop", BusinessNui = "L12345678A", BranchId = "1", PosId = "1",
            ValidFrom = DateTime.UtcNow.AddDays(-1), ValidUntil = DateTime.UtcNow.AddYears(1), IssuedAt = DateTime.UtcNow.AddDays(-1),
        };
        // A new P-256 key on each call, whose public half the build does not know.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Signs the UTF-8 bytes of the canonical V2 text, built from payload, algorithm and key
        // id, using SHA-256 and a DER-encoded ECDSA signature.
        var signature = key.SignData(Encoding.UTF8.GetBytes(LicenseCanonical.BuildV2(payload, "ES256", "test-key")),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The token is the JSON envelope with the payload, algorithm, key id and the Base64 of the
        // DER signature.
        return JsonSerializer.Serialize(new LicenseEnvelope
        {
            Payload = payload, Alg = "ES256", KeyId = "test-key", Signature = Convert.ToBase64String(signature),
        });
    }

    /// <summary>No fiscal device binding applies (the page shows "not applicable").</summary>
    private sealed class NoBinding : IFiscalDeviceBindingService
    {
        public Task<DeviceBindingEvaluation> EvaluateForIssuanceAsync() => throw new NotSupportedException();
        public Task EstablishForCurrentDeviceAsync(int userId, string reason) => throw new NotSupportedException();
        public Task<DeviceBindingStatus> GetStatusAsync() => throw new NotSupportedException();
    }
}
