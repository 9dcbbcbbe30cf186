/*
 * Builds, parses and compares the per-user autostart command for an executable, and decides
 * whether enabling it is allowed. FormatCommand writes the path in quotes, and ExtractPath reads
 * it back from the text inside the first pair of quotes. IsEnabledFor and IsStale both compare
 * that extracted path with the current exe path through PathsEqual. EvaluateEnable applies its
 * checks in a fixed order: path, existence, then dev-build location.
 */
using System;

namespace CalneRel.Core.Platform
{
    /// <summary>Windows HKCU Run autostart command formatting (SEFQA2026-023).</summary>
    public static class WindowsAutoStartPolicy
    {
        public const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string ValueName = "MimeNia";

        public static string FormatCommand(string exePath)
        {
            // Outer quotes are stripped before quoting again, so an already quoted path is not
            // quoted twice: ` "C:\App\a.exe" ` becomes `"C:\App\a.exe"`.
            var p = (exePath ?? string.Empty).Trim().Trim('"').Trim();
            return $"\"{p}\"";
        }

        public static string ExtractPath(string? storedValue)
        {
            if (string.IsNullOrWhiteSpace(storedValue))
            {
                return string.Empty;
            }

            var s = storedValue.Trim();
            if (s.StartsWith("\"", StringComparison.Ordinal))
            {
                // The search starts at index 1 to find the closing quote, which drops any
                // arguments after it: `"C:\a.exe" --min` gives C:\a.exe. With no closing quote,
                // only the quote characters at the ends are trimmed.
                var end = s.IndexOf('"', 1);
                return (end > 0 ? s.Substring(1, end - 1) : s.Trim('"')).Trim();
            }

            return s;
        }

        public static bool IsEnabledFor(string? storedValue, string? exePath)
        {
            if (string.IsNullOrWhiteSpace(storedValue) || string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            var stored = ExtractPath(storedValue);
            return stored.Length > 0 && PathsEqual(stored, exePath.Trim().Trim('"'));
        }

        public static bool IsStale(string? storedValue, string? exePath)
        {
            if (string.IsNullOrWhiteSpace(storedValue))
            {
                return false;
            }

            var stored = ExtractPath(storedValue);
            if (stored.Length > 0)
            {
                // A null or blank exe path compares as empty here, so any stored path then counts
                // as stale.
                return !PathsEqual(stored, (exePath ?? string.Empty).Trim().Trim('"'));
            }

            return false;
        }

        /// <summary>True when the exe path looks like a local dev build (VS bin\Debug|Release).</summary>
        public static bool LooksLikeDevBuildPath(string? exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            var norm = exePath.Replace('/', '\\').ToLowerInvariant();
            // The path is lower-cased before matching, so Bin\Debug matches too.
            return norm.Contains(@"\bin\debug\") || norm.Contains(@"\bin\release\");
        }

        public static AutoStartEnableDecision EvaluateEnable(
            string? exePath, bool exeExists, bool allowDevBuild)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return AutoStartEnableDecision.NoPath;
            }

            if (!exeExists)
            {
                return AutoStartEnableDecision.MissingExe;
            }

            if (!allowDevBuild && LooksLikeDevBuildPath(exePath))
            {
                return AutoStartEnableDecision.DevBuildBlocked;
            }

            return AutoStartEnableDecision.Allow;
        }

        /// <summary>
        /// Matching ignores case, slash direction and trailing backslashes, so "c:/app/" equals
        /// "C:\App".
        /// </summary>
        private static bool PathsEqual(string a, string b) =>
            string.Equals(
                a.Replace('/', '\\').TrimEnd('\\'),
                b.Replace('/', '\\').TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
    }
}
