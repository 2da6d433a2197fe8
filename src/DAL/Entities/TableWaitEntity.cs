using System.ComponentModel.DataAnnotations.Schema;

namespace SyrveSevenRooms.DAL.Entities
{
    /// <summary>
    /// A table on which an arrived reservation waits for an order to open (Mode 3).
    /// </summary>
    [Table("sr_table_wait_index")]
    public class TableWaitEntity
    {
        [Column("reservation_id")] public string ReservationId { get; set; }
        [Column("table_number")]   public string TableNumber { get; set; }
        [Column("created_at_utc")] public string CreatedAtUtc { get; set; }
    }
}
