/*
 * Row of sr_reservations with two parts. The booking service's part is refreshed by each poll
 * through ReservationSyncService.ToEntity. The till's part holds the link and matching state,
 * which the repository's update methods change. ApplyReservation upserts the polled part and reads
 * the whole row back before it decides a transition.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SyrveSevenRooms.Enums;

namespace SyrveSevenRooms.DAL.Entities
{
    /// <summary>
    /// A reservation as last read from the booking service, with its link to a till order. Times
    /// are stored as sortable UTC text.
    /// </summary>
    [Table("sr_reservations")]
    public class ReservationEntity : BaseEntity<string>
    {
        /// <summary>The booking service's reservation id.</summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        [Column("id")]
        public override string Id { get; set; }

        /// <summary>The same value as Id, under the name the services use; not stored.</summary>
        [NotMapped]
        public string ReservationId { get => Id; set => Id = value; }

        /// <summary>
        /// Filled from the polled reservation; the updated time is stored as the booking service
        /// sends it.
        /// </summary>
        [Column("sr_status")]                 public string SrStatus { get; set; }
        [Column("sr_updated_at_utc")]         public string SrUpdatedAtUtc { get; set; }
        /// <summary>
        /// The reservation's date, a T and its arrival time; null unless both are present.
        /// </summary>
        [Column("sr_start_time_utc")]         public string SrStartTimeUtc { get; set; }
        [Column("party_size")]                public int? PartySize { get; set; }
        [Column("section_name")]              public string SectionName { get; set; }
        /// <summary>
        /// JSON array of the reservation's table numbers. PrimaryTableNumber is its first element,
        /// and both stay null when the reservation has no tables.
        /// </summary>
        [Column("tables_json")]               public string TablesJson { get; set; }
        [Column("primary_table_number")]      public string PrimaryTableNumber { get; set; }
        /// <summary>
        /// First and last name joined and trimmed; null when both are empty.
        /// </summary>
        [Column("guest_name")]                public string GuestName { get; set; }
        [Column("guest_phone")]               public string GuestPhone { get; set; }
        [Column("guest_email")]               public string GuestEmail { get; set; }
        [Column("notes")]                     public string Notes { get; set; }
        [Column("dietary")]                   public string Dietary { get; set; }
        [Column("tags_json")]                 public string TagsJson { get; set; }
        [Column("reference_code")]            public string ReferenceCode { get; set; }
        [Column("client_reference_code")]     public string ClientReferenceCode { get; set; }
        [Column("is_vip")]                    public bool IsVip { get; set; }
        [Column("slot_datetime_utc")]         public string SlotDatetimeUtc { get; set; }
        [Column("venue_seating_area_name")]   public string VenueSeatingAreaName { get; set; }
        [Column("arrived_guests")]            public int? ArrivedGuests { get; set; }
        [Column("duration_minutes")]          public int? DurationMinutes { get; set; }
        [Column("prepayment_amount")]         public decimal? PrepaymentAmount { get; set; }
        /// <summary>The booking service's check numbers, as JSON.</summary>
        [Column("check_numbers")]             public string CheckNumbers { get; set; }

        /// <summary>
        /// Till side of the row: ToEntity leaves these fields at their defaults, and OpenOrder
        /// fills the order id, the check number and the Matched state through
        /// UpdateReservationLink.
        /// </summary>
        [Column("syrve_order_id")]            public string SyrveOrderId { get; set; }
        [Column("syrve_check_number")]        public string SyrveCheckNumber { get; set; }
        [Column("syrve_tables_json")]         public string SyrveTablesJson { get; set; }
        /// <summary>
        /// WaitingTableOpen is written through UpdateMatchState together with FirstArrivedAtUtc and
        /// MatchExpireAtUtc; a withdrawn wait sets None.
        /// </summary>
        [Column("match_state")]               public MatchState MatchState { get; set; }
        [Column("matched_at_utc")]            public string MatchedAtUtc { get; set; }
        [Column("first_arrived_at_utc")]      public string FirstArrivedAtUtc { get; set; }
        [Column("match_expire_at_utc")]       public string MatchExpireAtUtc { get; set; }
        [Column("synced_check_numbers_json")] public string SyncedCheckNumbersJson { get; set; }
        [Column("manual_lock")]               public bool ManualLock { get; set; }
        [Column("manual_lock_until_utc")]     public string ManualLockUntilUtc { get; set; }
        [Column("updated_at_utc")]            public string UpdatedAtUtc { get; set; }
    }
}
