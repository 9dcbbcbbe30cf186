using System.Diagnostics;

namespace CalneRel.Services.Backup;

/// <summary>
/// Restarts the app so a staged restore (or a retried database open) runs on a fresh start. Only
/// the Windows desktop build can start itself again; elsewhere the user is asked to reopen the app.
/// </summary>
public static class RestoreRestart
{
    public static bool CanRestartItself => OperatingSystem.IsWindows() && !string.IsNullOrEmpty(Environment.ProcessPath);

    /// <summary>
    /// The new instance is started after a short wait so this one has quit and released the
    /// single-instance lock by then. False when no restart was started.
    /// </summary>
    public static bool TryRequest()
    {
        if (!CanRestartItself)
            return false;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c timeout /t 2 /nobreak >nul & start \"\" \"{Environment.ProcessPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            Application.Current?.Quit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
