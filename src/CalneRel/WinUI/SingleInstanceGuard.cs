using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using CalneRel.Core.Platform;
using CalneRel.Services.Support;

namespace CalneRel.WinUI
{
    /// <summary>
    /// Named-mutex single-instance + raise-existing-window for the staff client.
    ///
    /// Why: a second staff process would share the same Sqlite db with the first.
    ///
    /// Design: named Mutex per user (see <c>WindowsSingleInstanceName</c>).<br/>
    /// First instance owns it; second simply brings the first window to the front and exits.<br/>
    ///
    /// Fail-open only on the *guard itself* failing (not on the "someone else holds
    /// it" case) — better a rare harmless duplicate than no app at all if named
    /// kernel objects are weird on some profile.
    /// </summary>
    internal static class SingleInstanceGuard
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Restores a minimized window before it is brought to the front.
        /// </summary>
        private const int SW_RESTORE = 9;

        // Keep a static reference so the handle survives the whole process lifetime.
        private static Mutex? _mutex;

        // Installers must not launch the updated client while old processes still hold this.
        public const string InstallerGuardMutexName = @"Local\MimeNia.InstallerGuard.v1";
        /// <summary>
        /// Static so the handle stays open for the whole process lifetime.
        /// </summary>
        private static Mutex? _installerGuardMutex;

        /// <summary>True when this process owns the app mutex.</summary>
        public static bool TryAcquire()
        {
            try
            {
                string? sid = null;
                // A failed identity lookup leaves sid null and still goes on to build a name.
                try { sid = WindowsIdentity.GetCurrent()?.User?.Value; }
                catch { /* leave null */ }

                var name = WindowsSingleInstanceName.ForUser(sid);

                // Ownership is taken only when this call creates the mutex; createdNew tells which
                // case applies.
                _mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
                if (createdNew)
                {
                    // Only the first instance opens the installer marker, so it exists exactly
                    // while a primary client runs.
                    CreateInstallerGuardMutex();
                    return true;
                }

                Log($"second instance detected (mutex '{name}' already held) — exiting this instance");

                // Releases this process's handle so the refused instance does not keep the name
                // alive.
                _mutex.Dispose();
                _mutex = null;
                return false;
            }
            catch (Exception ex)
            {
                // Only guard failures land here, and they allow start. A mutex already held
                // elsewhere returns false above.
                Log($"single-instance guard error (allowing start, fail-open): {ex.Message}");
                return true;
            }
        }

        private static void CreateInstallerGuardMutex()
        {
            try
            {
                // Never owned by a thread; its open name alone is the signal.
                _installerGuardMutex = new Mutex(initiallyOwned: false, InstallerGuardMutexName);
            }
            catch (Exception ex)
            {
                // A missing marker only goes to the log; the app still starts.
                Log($"installer mutex marker unavailable: {ex.Message}");
            }
        }

        /// <summary>Bring the running staff window to the foreground (second-launch UX).</summary>
        public static void FocusExistingWindow()
        {
            try
            {
                // MAUI compiles a single WinUI 3 EXE per install — same process name as us.
                var self = Process.GetCurrentProcess();
                // Candidates are matched by process name only. The first one with a window handle
                // is raised.
                var siblings = Process.GetProcessesByName(self.ProcessName);
                foreach (var p in siblings)
                {
                    if (p.Id == self.Id) continue;
                    IntPtr hwnd = p.MainWindowHandle;
                    if (hwnd == IntPtr.Zero) continue; // tray-only hosted window may have 0
                    _ = ShowWindow(hwnd, SW_RESTORE);
                    _ = SetForegroundWindow(hwnd);
                    break; // first match is enough — only one staff copy should exist
                }
            }
            catch { /* activation is best-effort; the guard already stopped the dup */ }
        }

        private static void Log(string message)
        {
            // Written to its own file, separate from the crash log.
            var line = $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [single-instance] {message} ===={Environment.NewLine}";
            try { Debug.WriteLine("[CalneRel] " + line); } catch { }
            try
            {
                var crashPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalneRel_singleinstance.log");
                File.AppendAllText(crashPath, line);
            }
            catch { }
        }
    }
}
