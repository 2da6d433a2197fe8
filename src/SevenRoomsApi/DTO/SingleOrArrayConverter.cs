/*
 * Lets a List<string> property take either a JSON array or a single scalar, so TableNumbers and
 * CheckNumbers read the same way whichever shape the server sends. Reading loads the whole token
 * first and branches on its type; writing leaves the list as it is.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyrveSevenRooms.SevenRoomsApi.DTO
{
    internal sealed class SingleOrArrayConverter : JsonConverter<List<string>>
    {
        public override List<string> ReadJson(JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            switch (token.Type)
            {
                // An array is converted element by element into strings.
                case JTokenType.Array:
                    return token.ToObject<List<string>>();
                case JTokenType.None:
                case JTokenType.Null:
                    return null;
                // Any other token becomes a one-element list: the number 12 or the string "12"
                // both give ["12"], and an object would be wrapped as its JSON text.
                default:
                    return new List<string> { token.ToString() };
            }
        }

        /// <summary>
        /// Output is always an array or null, never the single-value form.
        /// </summary>
        public override void WriteJson(JsonWriter writer, List<string> value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
