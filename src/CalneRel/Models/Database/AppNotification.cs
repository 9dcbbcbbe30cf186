/*
 * Maps one row of the AppNotification table through sqlite-net attributes. SQLite assigns Id on
 * insert, and Type and CreatedUtc are indexed. The non-nullable strings default to empty, so a
 * newly built instance writes empty text rather than null into them.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("AppNotification")]
    public class AppNotification
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string Type { get; set; } = "";

        public string Kind { get; set; } = "";

        public string? TargetKey { get; set; }

        public string ArgsJson { get; set; } = "";

        public int ArgsVersion { get; set; } = 1;

        public string OccurrenceKey { get; set; } = "";

        public string SubjectKey { get; set; } = "";

        [Indexed]
        public DateTime CreatedUtc { get; set; }

        public DateTime? FirstObservedUtc { get; set; }

        public DateTime? LastObservedUtc { get; set; }

        public DateTime? ClosedUtc { get; set; }

        public int ObservedCount { get; set; } = 0;
    }
}
