/*
 * Row of sr_outbox: one queued change for the booking service, with its payload as JSON and the
 * retry count, status, last error and next retry time that MarkOutboxFailed updates.
 */
using System.ComponentModel.DataAnnotations.Schema;
using SyrveSevenRooms.Enums;

namespace SyrveSevenRooms.DAL.Entities
{
    /// <summary>
    /// A change waiting to be sent to the booking service, with its retry state.
    /// </summary>
    [Table("sr_outbox")]
    public class OutboxEntity : BaseEntity<long>
    {
        /// <summary>
        /// Assigned by the database on insert; MarkOutboxSent and MarkOutboxFailed identify the row
        /// by this id.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public override long Id { get; set; }

        [Column("event_type")]        public OutboxEventType EventType { get; set; }
        [Column("reservation_id")]    public string ReservationId { get; set; }
        [Column("check_number")]      public string CheckNumber { get; set; }
        [Column("payload_json")]      public string PayloadJson { get; set; }
        [Column("attempts")]          public int Attempts { get; set; }
        [Column("status")]            public OutboxStatus Status { get; set; }
        [Column("last_error")]        public string LastError { get; set; }
        /// <summary>
        /// Times are kept as text.
        /// </summary>
        [Column("created_at_utc")]    public string CreatedAtUtc { get; set; }
        [Column("next_retry_at_utc")] public string NextRetryAtUtc { get; set; }
    }
}
