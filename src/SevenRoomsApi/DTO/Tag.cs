/*
 * One reservation tag: the JSON key tag maps to TagName, beside its display text, group, group
 * display text and color, all kept as strings.
 */
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO
{
    public sealed class Tag
    {
        [JsonProperty("tag")]
        public string TagName { get; set; }

        [JsonProperty("tag_display")]
        public string TagDisplay { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("group_display")]
        public string GroupDisplay { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }
    }
}
