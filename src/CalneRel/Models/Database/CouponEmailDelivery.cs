/*
 * Holds one queued coupon e-mail per row. TransactionId is indexed but not unique, so a
 * transaction's deliveries can be found without a scan and several may exist. State and LastError
 * default to empty, AttemptCount to zero, and the attempt and completion times to null.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("CouponEmailDeliveries")]
    public class CouponEmailDelivery
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int TransactionId { get; set; }

        public string TransactionNumber { get; set; } = "";

        public string Recipient { get; set; } = "";

        public DateTime QueuedUtc { get; set; }

        public int OperatorUserId { get; set; }

        public string State { get; set; } = "";

        public int AttemptCount { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }

        public string LastError { get; set; } = "";
    }
}
