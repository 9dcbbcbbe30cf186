/*
 * Builds a service provider with the accounts parts and a transient BusinessReceiptSettingsPage,
 * opens that section through SettingsView, and drives the logo flow. A 120x60 PNG written into the
 * profile is queued as the headless file picker's next answer and is chosen through the button row
 * beside the logo status label. After Save, the stored logo must match the file byte for byte.
 * Opening the section again resolves a new transient page, which must show the saved-logo status.
 */
using CalneRel.Core.Accounts;
using CalneRel.HeadlessHost;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Tests.Accounts;
using CalneRel.Tests.Ui;
using CalneRel.Views;
using SkiaSharp;

namespace CalneRel.Tests.Settings;

/// <summary>
/// Settings → business and receipt, opened in the settings shell as MauiProgram registers it: the
/// administrator chooses a logo with the platform's file picker and saves it.
/// </summary>
[Collection("Headless")]
public sealed class BusinessReceiptSettingsPageTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public BusinessReceiptSettingsPageTests(HeadlessAppFixture app) => _app = app;

    public void Dispose()
    {
        // Leaves the shared password-change gate satisfied for whichever test in the collection
        // runs next.
        PasswordChangeGate.Satisfied();
        _profile.Dispose();
    }

    [Fact]
    public async Task ChosenLogo_IsShownAndSaved_AndTheNextOpeningFindsIt()
    {
        var (auth, db, prefs) = AccountsTestParts.Build(_profile);
        Assert.True((await auth.SignUpFirstAdminAsync("owner", "Admin-Pass-2026!", "Shop Owner")).Proceed);
        var services = new ServiceCollection()
            .AddSingleton<IAuthenticationService>(auth)
            .AddSingleton<IDatabaseService>(db)
            .AddSingleton<IPreferencesService>(prefs)
            .AddTransient<BusinessReceiptSettingsPage>()
            .BuildServiceProvider();
        var logo = Path.Combine(_profile.Root, "shop-logo.png");
        // A white image with a black rectangle, encoded as PNG at quality 100, gives the page a
        // real, non-blank logo to load.
        using (var bitmap = new SKBitmap(120, 60))
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(20, 10, 80, 40, new SKPaint { Color = SKColors.Black });
            File.WriteAllBytes(logo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        async Task<BusinessReceiptSettingsPage> OpenAsync()
        {
            var view = await _app.OnMainThread(async () =>
            {
                AccountsTestParts.UseAppStyles();
                var v = new SettingsView(services);
                await v.GoToSectionAsync(nameof(BusinessReceiptSettingsPage));
                return v;
            });
            BusinessReceiptSettingsPage? page = null;
            // The section counts as opened once the page in SectionRegion shows text in its logo
            // status label; assigning page inside the poll carries it out to the caller.
            await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
                (page = view.FindByName<Grid>("SectionRegion").Children.FirstOrDefault() as BusinessReceiptSettingsPage)
                    ?.FindByName<Label>("LogoStatusLabel").Text is { Length: > 0 })), "the business section never opened");
            return page!;
        }

        var page = await OpenAsync();
        // Set before the click, since the picker answers its next request with this path.
        HeadlessPlatform.FilePicker.NextFile = logo;
        await _app.OnMainThread(() =>
        {
            page.FindByName<Entry>("CompanyNameEntry").Text = "Shop Owner Ltd";
            var status = page.FindByName<Label>("LogoStatusLabel");
            ((Layout)status.Parent).Children.OfType<HorizontalStackLayout>().Single().Children.OfType<Button>().First().SendClicked();
            return Task.FromResult(0);
        });
        // Before a save, the label shows the chosen file's name; waiting for !IsPageBusy makes
        // sure the logo has finished loading.
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(
            page.FindByName<Label>("LogoStatusLabel").Text == "shop-logo.png" && !page.IsPageBusy)), "the chosen logo never showed");

        await _app.OnMainThread(() =>
        {
            page.FindByName<Button>("SaveButton").SendClicked();
            return Task.FromResult(0);
        });
        await AccountsTestParts.Until(() => _app.OnMainThread(() => Task.FromResult(!page.IsDirty && !page.IsPageBusy)), "the save never ended");
        // The saved copy at CouponBranding.BusinessLogoPath must match the chosen file byte for
        // byte.
        Assert.Equal(File.ReadAllBytes(logo), File.ReadAllBytes(CouponBranding.BusinessLogoPath));

        var again = await OpenAsync();
        Assert.Equal(AppResources.BusinessLogoSaved, await _app.OnMainThread(() => Task.FromResult(again.FindByName<Label>("LogoStatusLabel").Text)));
    }
}
