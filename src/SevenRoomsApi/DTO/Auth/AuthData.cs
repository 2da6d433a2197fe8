/*
 * Carries the token string read from the auth reply's data object.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.Auth
{
    public sealed class AuthData
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
