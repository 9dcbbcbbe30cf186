using System;
using System.Collections.Generic;

namespace CalneRel.Core.Audit
{
    /// <summary>
    /// The modification types that mark the opening, unlocking and ending of an audit access session.
    /// </summary>
    public static class AuditAccessSessionEvents
    {
        public const string AtkAccessUnlocked = "ATK_INSPECTOR_ACCESS_UNLOCKED";
        public const string SessionOpened = "AUDITOR_ACCESS_START";
        public const string AtkAccessEnded = "ATK_INSPECTOR_ACCESS_END";
        public const string AtkAccessEndSettled = "ATK_INSPECTOR_ACCESS_RECOVERED";

        public static readonly IReadOnlyList<string> All = new[]
        {
            AtkAccessUnlocked, SessionOpened, AtkAccessEnded, AtkAccessEndSettled
        };

        /// <summary>
        /// None also covers rows from other log types and unknown modification types.
        /// </summary>
        public enum Kind
        {
            None = 0,
            AtkAccessUnlocked = 1,
            SessionOpened = 2,
            SessionEnded = 3,
        }

        /// <summary>
        /// Classifies a log row. Only SYSTEM_MODIFICATION rows carry session events; an ended and a recovered end
        /// both count as the session's end.
        /// </summary>
        public static Kind KindOf(string? logType, string? modificationType)
        {
            // The log type is compared ordinally, so it must match in case; any other type yields
            // None even when the modification type is a session event.
            if (!string.Equals(logType, "SYSTEM_MODIFICATION", StringComparison.Ordinal))
                return Kind.None;

            return modificationType switch
            {
                AtkAccessUnlocked => Kind.AtkAccessUnlocked,
                SessionOpened => Kind.SessionOpened,
                AtkAccessEnded or AtkAccessEndSettled => Kind.SessionEnded,
                _ => Kind.None,
            };
        }
    }
}
