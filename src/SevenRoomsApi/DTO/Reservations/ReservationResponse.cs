/*
 * Single-reservation reply; GetReservation hands back only Data, or null when the body is null.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Reservations
{
    public sealed class ReservationResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("data")]
        public Reservation Data { get; set; }
    }
}
