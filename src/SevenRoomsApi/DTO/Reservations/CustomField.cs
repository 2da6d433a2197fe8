/*
 * One entry of Reservation.CustomFields, pairing the system_name and name keys with a string
 * value.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Reservations
{
    public sealed class CustomField
    {
        [JsonProperty("system_name")]
        public string SystemName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
