/*
 * Reads and writes the current user's Run value for this executable, leaving every decision about
 * the stored text to WindowsAutoStartPolicy. Enable and Disable catch their own failures. Every
 * result, an enable refusal included, carries freshly read status.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using CalneRel.Core.Platform;

namespace CalneRel.Services;

/// <summary>
/// Start-at-login for the current Windows user: the HKCU Run value "MimeNia" holding the quoted
/// path of the running exe (<see cref="WindowsAutoStartPolicy"/>). Other platforms use
/// <see cref="NullAutoStartService"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAutoStartService : IAutoStartService
{
    public bool IsSupported => true;

    /// <summary>
    /// Empty when Environment.ProcessPath is null.
    /// </summary>
    private static string ExePath => Environment.ProcessPath ?? "";

    public AutoStartStatus GetStatus()
    {
        var exe = ExePath;
        string? stored = null;
        // A registry read failure is treated as no stored value.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(WindowsAutoStartPolicy.RunSubKey);
            stored = key?.GetValue(WindowsAutoStartPolicy.ValueName) as string;
        }
        catch (Exception)
        {
        }
        return new AutoStartStatus
        {
            IsSupported = true,
            IsEnabled = WindowsAutoStartPolicy.IsEnabledFor(stored, exe),
            IsStale = WindowsAutoStartPolicy.IsStale(stored, exe),
            IsDevBuild = WindowsAutoStartPolicy.LooksLikeDevBuildPath(exe),
            ExePath = exe,
            StoredPath = string.IsNullOrWhiteSpace(stored) ? null : WindowsAutoStartPolicy.ExtractPath(stored),
            Detail = "",
        };
    }

    public AutoStartResult Enable(bool allowDevBuild = false)
    {
        var exe = ExePath;
        // The existence check runs only for a non-blank path. A refusal returns the decision's
        // name as the failure detail without touching the registry.
        var decision = WindowsAutoStartPolicy.EvaluateEnable(exe, !string.IsNullOrWhiteSpace(exe) && File.Exists(exe), allowDevBuild);
        if (decision != AutoStartEnableDecision.Allow)
            return AutoStartResult.Fail(decision.ToString(), GetStatus());
        try
        {
            // CreateSubKey opens the Run key for writing, creating it if absent.
            using var key = Registry.CurrentUser.CreateSubKey(WindowsAutoStartPolicy.RunSubKey);
            key.SetValue(WindowsAutoStartPolicy.ValueName, WindowsAutoStartPolicy.FormatCommand(exe), RegistryValueKind.String);
            return AutoStartResult.Success("Enabled", GetStatus());
        }
        catch (Exception ex)
        {
            return AutoStartResult.Fail(ex.Message, GetStatus());
        }
    }

    public AutoStartResult Disable()
    {
        try
        {
            // A missing Run key or value is not an error, so Disable reports success when nothing
            // was registered.
            using var key = Registry.CurrentUser.OpenSubKey(WindowsAutoStartPolicy.RunSubKey, writable: true);
            key?.DeleteValue(WindowsAutoStartPolicy.ValueName, throwOnMissingValue: false);
            return AutoStartResult.Success("Disabled", GetStatus());
        }
        catch (Exception ex)
        {
            return AutoStartResult.Fail(ex.Message, GetStatus());
        }
    }
}
