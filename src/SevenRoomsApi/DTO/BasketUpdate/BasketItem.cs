/*
 * One basket line sent inside BasketUpdatePayload.Items; Quantity and Price are decimals, so
 * fractional quantities and exact money amounts are allowed.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate
{
    public sealed class BasketItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
