/*
 * Maps a JSON error body's status and msg keys onto Status and Message.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO
{
    public sealed class ApiErrorResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }
    }
}
