using System.Text;
using System.Text.Json;

namespace CalneRel.Core.Licensing;

public enum LicenseQrKind
{
    NotLicense,
    CompactToken,
    OnlineActivationV2,
    Malformed,
}

/// <summary>What a scanned QR code holds; <see cref="EnvelopeJson"/> only for a compact token.</summary>
public sealed record LicenseQrResult(LicenseQrKind Kind, string? EnvelopeJson = null);

/// <summary>
/// Reads a scanned licence QR code: the signed licence envelope as JSON, either as is or in
/// base64/base64url. No online-activation code format is defined in the code, so none is
/// recognised as <see cref="LicenseQrKind.OnlineActivationV2"/>.
/// </summary>
public static class LicenseQrCodec
{
    public static LicenseQrResult Decode(string? qrText)
    {
        var text = (qrText ?? "").Trim();
        if (text.Length == 0) return new LicenseQrResult(LicenseQrKind.NotLicense);
        if (!text.StartsWith('{'))
        {
            var decoded = TryBase64(text);
            if (decoded is null || !decoded.TrimStart().StartsWith('{')) return new LicenseQrResult(LicenseQrKind.NotLicense);
            text = decoded.Trim();
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new LicenseQrResult(LicenseQrKind.NotLicense);
            var hasPayload = false;
            var hasSignature = false;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(p.Name, "Payload", StringComparison.OrdinalIgnoreCase)) hasPayload = true;
                if (string.Equals(p.Name, "Signature", StringComparison.OrdinalIgnoreCase)) hasSignature = true;
            }
            return hasPayload && hasSignature
                ? new LicenseQrResult(LicenseQrKind.CompactToken, text)
                : new LicenseQrResult(LicenseQrKind.NotLicense);
        }
        catch (JsonException)
        {
            return new LicenseQrResult(LicenseQrKind.Malformed);
        }
    }

    private static string? TryBase64(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return null; }
    }
}
