using System.Text;

namespace CalneRel.Core.Platform
{
    /// <summary>
    /// SEFQA2026-019 — Per-user Windows mutex name for single-instance launch.
    /// Cross-user safety comes from <c>Local\</c> session scope plus a stable
    /// prefix; the SID suffix namespaces the mutex per profile on shared hosts.
    /// </summary>
    public static class WindowsSingleInstanceName
    {
        public const string BaseName = "MimeNia.SingleInstance.v1";

        /// <summary>
        /// Mutex name for the given user SID or name.
        /// An empty or missing value yields the unsuffixed session-local name.
        /// </summary>
        public static string ForUser(string? userSidOrName)
        {
            var suffix = Sanitize(userSidOrName);
            // Local\ keeps the mutex inside the login session; the suffix then separates profiles
            // on the same host.
            return suffix.Length == 0
                ? $"Local\\{BaseName}"
                : $"Local\\{BaseName}.{suffix}";
        }

        private static string Sanitize(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(s.Length);
            foreach (var ch in s.Trim())
            {
                if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
                {
                    sb.Append(ch);
                }
                else
                {
                    // Every other character maps to '_', so the suffix keeps the input's length,
                    // e.g. "a b" becomes "a_b".
                    sb.Append('_');
                }
            }

            return sb.ToString();
        }
    }
}
