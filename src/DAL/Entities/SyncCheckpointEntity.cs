using System.ComponentModel.DataAnnotations.Schema;

namespace SyrveSevenRooms.DAL.Entities
{
    /// <summary>
    /// Where the reservation sync of one venue stands; keyed by group and venue.
    /// </summary>
    [Table("sr_sync_checkpoint")]
    public class SyncCheckpointEntity
    {
        [Column("venue_group_id")]     public string VenueGroupId { get; set; }
        [Column("venue_id")]           public string VenueId { get; set; }
        [Column("last_sync_time")]     public string LastSyncTime { get; set; }
        [Column("in_progress_cursor")] public string InProgressCursor { get; set; }
        [Column("last_error")]         public string LastError { get; set; }
        [Column("updated_at_utc")]     public string UpdatedAtUtc { get; set; }
    }
}
