using System.Text.Json;
using CalneRel.Core.Email;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Email;

/// <summary>
/// The coupon e-mail settings in the profile preferences; the SMTP password only in the secret
/// store under <see cref="CouponEmailSettings.PasswordSecretKey"/>.
/// </summary>
public sealed class CouponEmailSettingsStore
{
    private const string SettingsKey = "coupon_email_settings";

    private readonly IPreferencesService _preferences;
    private readonly ISecureKeyStore _secrets;

    public CouponEmailSettingsStore(IPreferencesService preferences, ISecureKeyStore secrets)
    {
        _preferences = preferences;
        _secrets = secrets;
    }

    /// <summary>The saved settings; nothing saved or unreadable gives <see cref="CouponEmailSettings.Empty"/>.</summary>
    public async Task<CouponEmailSettings> LoadAsync()
    {
        var json = await _preferences.GetAsync(SettingsKey, "");
        if (string.IsNullOrWhiteSpace(json)) return CouponEmailSettings.Empty;
        try
        {
            return JsonSerializer.Deserialize<CouponEmailSettings>(json) ?? CouponEmailSettings.Empty;
        }
        catch (JsonException)
        {
            return CouponEmailSettings.Empty;
        }
    }

    public Task SaveAsync(CouponEmailSettings settings) =>
        _preferences.SetAsync(SettingsKey, JsonSerializer.Serialize(settings));

    public Task SetPasswordAsync(string password) =>
        _secrets.SetAsync(CouponEmailSettings.PasswordSecretKey, password);

    /// <summary>The saved password, or empty when none is saved.</summary>
    public async Task<string> GetPasswordAsync() =>
        await _secrets.GetAsync(CouponEmailSettings.PasswordSecretKey) ?? "";
}
