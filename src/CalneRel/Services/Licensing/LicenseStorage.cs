using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CalneRel.Core.Licensing;

namespace CalneRel.Services.Licensing;

/// <summary>
/// Depozita e licencës. Ruan tokenin JSON nën direktorinë e të dhënave
/// (<see cref="ProfilePaths.DataDirectory"/>): <c>license.mimenia.json</c>.
/// </summary>
public static class LicenseStorage
{
    /// <summary>
    /// Recomputed on every access, so it always follows the current ProfilePaths.DataDirectory.
    /// </summary>
    public static string TokenPath => Path.Combine(ProfilePaths.DataDirectory, "license.mimenia.json");

    public static bool HasToken
    {
        get
        {
            // An I/O error reads as no token.
            try { return File.Exists(TokenPath); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Ngarkon tekstin e ruajtur të tokenit (null nëse nuk ka).</summary>
    public static async Task<string?> ReadAsync()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            var text = await File.ReadAllTextAsync(TokenPath).ConfigureAwait(false);
            // A whitespace-only file is treated the same as no file.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Shkruan tokenin e ri përmes një skedari <c>.tmp</c> që zëvendëson
    /// tokenin ekzistues. Kthen false nëse operacioni dështon.
    /// </summary>
    public static async Task<bool> WriteAsync(string tokenJson)
    {
        try
        {
            var tmp = TokenPath + ".tmp";
            // The .tmp file is fully written before the existing token is touched, so a failed
            // write leaves the previous token in place.
            await File.WriteAllTextAsync(tmp, tokenJson).ConfigureAwait(false);
            if (File.Exists(TokenPath)) { File.Delete(TokenPath); }
            File.Move(tmp, TokenPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool Delete()
    {
        try
        {
            // Also returns true when there was no file to delete.
            if (File.Exists(TokenPath)) { File.Delete(TokenPath); }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
