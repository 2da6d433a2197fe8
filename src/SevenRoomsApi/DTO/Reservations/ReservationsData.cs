/*
 * One page of search results; passing Cursor back into SearchReservations adds it to the query for
 * the following page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Reservations
{
    public sealed class ReservationsData
    {
        [JsonProperty("results")]
        public List<Reservation> Results { get; set; }

        [JsonProperty("cursor")]
        public string Cursor { get; set; }
    }
}
