/*
 * JSON shapes for outbox payloads, using the booking service's snake_case field names through
 * Newtonsoft's JsonProperty.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.Services.Outbox
{
    internal sealed class CheckNumberPayload
    {
        [JsonProperty("reservation_id")] public string ReservationId { get; set; }
        [JsonProperty("check_number")]   public string CheckNumber { get; set; }
    }

    internal sealed class StatusUpdatePayload
    {
        [JsonProperty("reservation_id")] public string ReservationId { get; set; }
        [JsonProperty("status")]         public string Status { get; set; }
    }

    internal sealed class TableUpdatePayload
    {
        /// <summary>
        /// Tables 4 and 5, for example, are sent as "4,5".
        /// </summary>
        [JsonProperty("reservation_id")] public string ReservationId { get; set; }
        /// <summary>Comma-separated, as the booking service takes them.</summary>
        [JsonProperty("table_numbers")]  public string TableNumbers { get; set; }
    }
}
