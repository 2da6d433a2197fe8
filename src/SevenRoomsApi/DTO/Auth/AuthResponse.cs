/*
 * Shape of the auth reply; SevenRoomsClient.Authenticate throws unless Data.Token is non-null.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Auth
{
    public sealed class AuthResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("data")]
        public AuthData Data { get; set; }
    }
}
