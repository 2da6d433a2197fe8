/*
 * Maps one row of the sr_audit_log table, which Repository.LogAudit appends for each AuditEntry it
 * receives, copying the entry's fields one to one. The long key is generated by the database on
 * insert, so new rows are added with Id left unset.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SyrveSevenRooms.DAL.Entities
{
    [Table("sr_audit_log")]
    public class AuditLogEntity : BaseEntity<long>
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public override long Id { get; set; }

        [Column("action")]              public string Action { get; set; }
        [Column("reservation_id")]      public string ReservationId { get; set; }
        [Column("reference_code")]      public string ReferenceCode { get; set; }
        [Column("order_number")]        public string OrderNumber { get; set; }
        [Column("check_number")]        public string CheckNumber { get; set; }
        [Column("employee_name")]       public string EmployeeName { get; set; }
        [Column("employee_id")]         public string EmployeeId { get; set; }
        [Column("details")]             public string Details { get; set; }
        /// <summary>
        /// Kept as text, not a date column; LogAudit fills it from the repository's NowUtc string,
        /// like every other timestamp it stores.
        /// </summary>
        [Column("created_at_utc")]      public string CreatedAtUtc { get; set; }
    }
}
