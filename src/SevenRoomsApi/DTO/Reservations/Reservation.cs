/*
 * One reservation as returned by the reservations endpoints, used both as an item of
 * ReservationsData.Results and as ReservationResponse.Data. Newtonsoft.Json fills each property
 * from the snake_case key in its attribute; keys the server sends that are not declared here are
 * dropped, and declared keys that are absent leave the property at its default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SyrveSevenRooms.SevenRoomsApi.DTO;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Reservations
{
    public sealed class Reservation
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("status_display")]
        public string StatusDisplay { get; set; }

        [JsonProperty("status_simple")]
        public string StatusSimple { get; set; }

        /// <summary>
        /// Date, arrival time and the created, updated and deleted stamps stay as the raw strings
        /// sent, with no parsing or time-zone handling here.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("arrival_time")]
        public string ArrivalTime { get; set; }

        /// <summary>
        /// Nullable, so an absent or null max_guests stays null instead of becoming 0; the same
        /// holds for Duration, ArrivedGuests and Prepayment.
        /// </summary>
        [JsonProperty("max_guests")]
        public int? MaxGuests { get; set; }

        [JsonProperty("duration")]
        public int? Duration { get; set; }

        [JsonProperty("shift_category")]
        public string ShiftCategory { get; set; }

        /// <summary>
        /// The converter accepts an array or a single value, so "12" and ["12"] both give a
        /// one-item list, and null stays null.
        /// </summary>
        [JsonProperty("table_numbers")]
        [JsonConverter(typeof(SingleOrArrayConverter))]
        public List<string> TableNumbers { get; set; }

        [JsonProperty("check_numbers")]
        [JsonConverter(typeof(SingleOrArrayConverter))]
        public List<string> CheckNumbers { get; set; }

        [JsonProperty("venue_id")]
        public string VenueId { get; set; }

        [JsonProperty("venue_group_id")]
        public string VenueGroupId { get; set; }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("reference_code")]
        public string ReferenceCode { get; set; }

        [JsonProperty("client_reference_code")]
        public string ClientReferenceCode { get; set; }

        /// <summary>
        /// Not nullable: a missing is_vip key leaves false.
        /// </summary>
        [JsonProperty("is_vip")]
        public bool IsVip { get; set; }

        [JsonProperty("real_datetime_of_slot")]
        public string RealDatetimeOfSlot { get; set; }

        [JsonProperty("venue_seating_area_name")]
        public string VenueSeatingAreaName { get; set; }

        [JsonProperty("arrived_guests")]
        public int? ArrivedGuests { get; set; }

        [JsonProperty("prepayment")]
        public decimal? Prepayment { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        [JsonProperty("reservation_type")]
        public string ReservationType { get; set; }

        [JsonProperty("tags")]
        public List<Tag> Tags { get; set; }

        [JsonProperty("custom_fields")]
        public List<CustomField> CustomFields { get; set; }

        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("updated")]
        public string Updated { get; set; }

        [JsonProperty("deleted")]
        public string Deleted { get; set; }

        /// <summary>
        /// Elements are not mapped to a type, so each stays a generic JSON value for the caller to
        /// inspect.
        /// </summary>
        [JsonProperty("pos_tickets")]
        public List<object> PosTickets { get; set; }
    }
}
