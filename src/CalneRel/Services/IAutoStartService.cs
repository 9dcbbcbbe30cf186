/*
 * Enables, disables and reports the app's auto start where supported.
 */
namespace CalneRel.Services;

public interface IAutoStartService
{
    bool IsSupported { get; }
    AutoStartStatus GetStatus();
    AutoStartResult Enable(bool allowDevBuild = false);
    AutoStartResult Disable();
}
