/*
 * Reply of SearchReservations: a numeric status plus a data page holding results and cursor.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Reservations
{
    public sealed class ReservationsResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("data")]
        public ReservationsData Data { get; set; }
    }
}
